/*
 * Runs lifecycle operations (listing next states, promoting, resetting and setting the default
 * lifecycle) through one pattern. The action factory builds a handler from an action name plus the
 * input and output documents, and the action processor runs it. The action name string is the only
 * thing that differs between the four methods, so changing it changes which handler is built.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Xml;
    using Aras.Mediator;
    using Aras.Server.Core.Abstractions;

    public class Lifecycle : CCProxy, ILifecycle
    {
        private readonly IActionsFactory _actionsFactory;
        private readonly IActionProcessor _actionProcessor;

        internal Lifecycle(IActionsFactory actionHandlersFactory, IActionProcessor actionProcessor)
        {
            _actionsFactory = actionHandlersFactory;
            _actionProcessor = actionProcessor;
        }
        
        public void GetItemNextStates(XmlDocument inDom, XmlDocument outDom)
        {
            var handler = _actionsFactory.CreateItemAction("getItemNextStates", inDom, outDom);
            _actionProcessor.Process(handler);
        }

        public void PromoteItem(XmlDocument inDom, XmlDocument outDom)
        {
            var handler = _actionsFactory.CreateItemAction("promoteItem", inDom, outDom);
            _actionProcessor.Process(handler);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void ResetLifecycle(ref XmlDocument inDom, ref XmlDocument outDom)
        {
            // The ref modifiers have no effect here: the documents go to the factory as plain
            // references and the caller's variables are never reassigned.
            var handler = _actionsFactory.CreateItemAction("resetLifecycle", inDom, outDom);
            _actionProcessor.Process(handler);
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void SetDefaultLifecycle(ref XmlDocument inDom, ref XmlDocument outDom)
        {
            var handler = _actionsFactory.CreateItemAction("setDefaultLifecycle", inDom, outDom);
            _actionProcessor.Process(handler);
        }
    }
}
