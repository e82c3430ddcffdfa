/*
 * Maps both spellings of the getItemLastVersion item action, plus its SOAP action, to one IGetItem
 * member.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemLastVersion")]
[ItemAction("GetItemLastVersion")]
[SoapAction("GetItemLastVersion")]
internal sealed class GetItemLastVersionActionHandler : IActionHandler
{
    private readonly IGetItem _getItem;

    public GetItemLastVersionActionHandler(IGetItem getItem)
    {
        _getItem = getItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Shares IGetItem with the other get handlers but calls its last-version member.
        _getItem.GetItemLastVersion(inDom, outDom);
    }
}
