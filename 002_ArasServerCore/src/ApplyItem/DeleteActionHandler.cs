/*
 * Handles delete as both an item action and a relationship action through IDelete.DeleteItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("delete")]
[ItemRelationshipAction("delete")]
[SoapAction("DeleteItem")]
internal sealed class DeleteActionHandler : IActionHandler, IItemRelationshipActionHandler
{
    private readonly IDelete _deleteItem;

    public DeleteActionHandler(IDelete deleteItem)
    {
        _deleteItem = deleteItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _deleteItem.DeleteItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Relationship deletes reuse the plain item path. sourceItInfo, relItInfo and
        // applyItemRelsInstructions are ignored, so a deleted relationship never asks the caller
        // to rebuild unique constraints or keyed names.
        Apply(relDom, outDom);
    }
}
