/*
 * Serves the getRelatedItem item action with IGetItem.GetRelatedItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getRelatedItem")]
internal sealed class GetRelatedItemActionHandler : IActionHandler
{
    private readonly IGetItem _getItem;

    public GetRelatedItemActionHandler(IGetItem getItem)
    {
        _getItem = getItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // No SOAP action is declared, so only the item action name reaches this call.
        _getItem.GetRelatedItem(inDom, outDom);
    }
}
