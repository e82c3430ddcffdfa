/*
 * Handles purge for items and relationships through IDelete.PurgeItem, the same service that
 * DeleteActionHandler uses.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("purge")]
[ItemRelationshipAction("purge")]
[SoapAction("PurgeItem")]
internal sealed class PurgeActionHandler : IActionHandler, IItemRelationshipActionHandler
{
    private readonly IDelete _deleteItem;

    public PurgeActionHandler(IDelete deleteItem)
    {
        _deleteItem = deleteItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // A new default DeleteItemInstructions is built on every call, so no settings carry over
        // between purges.
        _deleteItem.PurgeItem(inDom, outDom, new DeleteItemInstructions());
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Relationship purges reuse the item path; the type infos and applyItemRelsInstructions
        // are ignored.
        Apply(relDom, outDom);
    }
}
