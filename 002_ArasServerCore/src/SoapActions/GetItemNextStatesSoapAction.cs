/*
 * Runs the GetItemNextStates SOAP action by forwarding both documents to
 * ILifecycle.GetItemNextStates.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("GetItemNextStates")]
    internal sealed class GetItemNextStatesSoapAction : ISoapActionHandler
    {
        /// <summary>
        /// ILifecycle also backs the PromoteItem, ResetLifeCycle and SetDefaultLifeCycle handlers,
        /// each calling a different method.
        /// </summary>
        private readonly ILifecycle _lifecycle;

        public GetItemNextStatesSoapAction(ILifecycle lifecycle)
        {
            _lifecycle = lifecycle;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _lifecycle.GetItemNextStates(inDom, outDom);
        }
    }
}
