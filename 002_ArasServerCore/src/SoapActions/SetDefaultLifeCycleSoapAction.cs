/*
 * Runs the SetDefaultLifeCycle SOAP action by forwarding both documents to
 * ILifecycle.SetDefaultLifecycle.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// The registered name keeps the capital C of LifeCycle, unlike the ILifecycle method it calls.
    /// </summary>
    [SoapAction("SetDefaultLifeCycle")]
    internal sealed class SetDefaultLifeCycleSoapAction : ISoapActionHandler
    {
        private readonly ILifecycle _lifecycle;

        public SetDefaultLifeCycleSoapAction(ILifecycle lifecycle)
        {
            _lifecycle = lifecycle;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _lifecycle.SetDefaultLifecycle(inDom, outDom);
        }
    }
}
