/*
 * Runs the GetItemLastVersion SOAP action by forwarding both documents to
 * IGetItem.GetItemLastVersion, one of four IGetItem methods used by handlers here.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("GetItemLastVersion")]
    internal sealed class GetItemLastVersionSoapAction : ISoapActionHandler
    {
        private readonly IGetItem _getItem;

        public GetItemLastVersionSoapAction(IGetItem getItem)
        {
            _getItem = getItem;
        }

        /// <summary>
        /// IGetItem receives inDom exactly as the caller passed it.
        /// </summary>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _getItem.GetItemLastVersion(inDom, outDom);
        }
    }
}
