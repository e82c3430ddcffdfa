/*
 * Serves the get, GetItemConfig and recache item actions and the GetItem SOAP action with one
 * GetItem call.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("get")]
[ItemAction("GetItemConfig")]
[ItemAction("recache")]
[SoapAction("GetItem")]
internal sealed class GetItemActionHandler : IActionHandler
{
    private readonly IGetItem _getItem;

    public GetItemActionHandler(IGetItem getItem)
    {
        _getItem = getItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // No action name is passed, so any difference between the three item actions has to be
        // carried by inDom.
        _getItem.GetItem(inDom, outDom);
    }
}
