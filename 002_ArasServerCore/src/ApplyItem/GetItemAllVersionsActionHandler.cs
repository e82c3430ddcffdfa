/*
 * Maps both spellings of the getItemAllVersions item action, plus its SOAP action, to one IGetItem
 * member.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemAllVersions")]
[ItemAction("GetItemAllVersions")]
[SoapAction("GetItemAllVersions")]
internal sealed class GetItemAllVersionsActionHandler : IActionHandler
{
    private readonly IGetItem _getItem;

    public GetItemAllVersionsActionHandler(IGetItem getItem)
    {
        _getItem = getItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Shares IGetItem with the other get handlers but calls its all-versions member.
        _getItem.GetItemAllVersions(inDom, outDom);
    }
}
