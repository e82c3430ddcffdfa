/*
 * Runs the ResetLifeCycle SOAP action by forwarding both documents to ILifecycle.ResetLifecycle;
 * the action name spells LifeCycle, the method Lifecycle.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("ResetLifeCycle")]
    internal sealed class ResetLifeCycleSoapAction : ISoapActionHandler
    {
        private readonly ILifecycle _lifecycle;

        public ResetLifeCycleSoapAction(ILifecycle lifecycle)
        {
            _lifecycle = lifecycle;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _lifecycle.ResetLifecycle(inDom, outDom);
        }
    }
}
