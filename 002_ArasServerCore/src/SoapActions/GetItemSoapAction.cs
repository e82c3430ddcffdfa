/*
 * Runs the GetItem SOAP action by forwarding both documents to IGetItem.GetItem, adding no logic
 * of its own.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Registered under "GetItem" as a named ISoapActionHandler.
    /// </summary>
    [SoapAction("GetItem")]
    internal sealed class GetItemSoapAction : ISoapActionHandler
    {
        private readonly IGetItem _getItem;

        public GetItemSoapAction(IGetItem getItem)
        {
            _getItem = getItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _getItem.GetItem(inDom, outDom);
        }
    }
}
