/*
 * Runs the PromoteItem SOAP action by forwarding both documents to ILifecycle.PromoteItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("PromoteItem")]
    internal sealed class PromoteItemSoapAction : ISoapActionHandler
    {
        private readonly ILifecycle _lifecycle;

        public PromoteItemSoapAction(ILifecycle lifecycle)
        {
            _lifecycle = lifecycle;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // Apply has no try block, so exceptions from PromoteItem reach the caller unchanged.
            _lifecycle.PromoteItem(inDom, outDom);
        }
    }
}
