/*
 * Runs the GetItemRelationships SOAP action by forwarding the request and response documents
 * unchanged to IGetItem.GetItemRelationships.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("GetItemRelationships")]
    internal sealed class GetItemRelationshipsSoapAction : ISoapActionHandler
    {
        private readonly IGetItem _getItem;

        public GetItemRelationshipsSoapAction(IGetItem getItem)
        {
            _getItem = getItem;
        }

        /// <summary>
        /// Called once per Apply; the handler keeps no state besides the injected module.
        /// </summary>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _getItem.GetItemRelationships(inDom, outDom);
        }
    }
}
