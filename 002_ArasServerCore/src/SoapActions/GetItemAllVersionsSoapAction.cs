/*
 * Runs the GetItemAllVersions SOAP action by forwarding both documents to
 * IGetItem.GetItemAllVersions.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// The name is written inline rather than through a Name constant; registration reads it from
    /// the attribute either way.
    /// </summary>
    [SoapAction("GetItemAllVersions")]
    internal sealed class GetItemAllVersionsSoapAction : ISoapActionHandler
    {
        private readonly IGetItem _getItem;

        public GetItemAllVersionsSoapAction(IGetItem getItem)
        {
            _getItem = getItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _getItem.GetItemAllVersions(inDom, outDom);
        }
    }
}
