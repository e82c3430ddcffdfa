/*
 * Answers the getItemRelationships item action and its SOAP action by calling
 * IGetItem.GetItemRelationships.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("getItemRelationships")]
[SoapAction("GetItemRelationships")]
internal sealed class GetItemRelationshipsActionHandler : IActionHandler
{
    private readonly IGetItem _getItem;

    public GetItemRelationshipsActionHandler(IGetItem getItem)
    {
        _getItem = getItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // The handler adds nothing of its own; inDom and outDom pass through unchanged.
        _getItem.GetItemRelationships(inDom, outDom);
    }
}
