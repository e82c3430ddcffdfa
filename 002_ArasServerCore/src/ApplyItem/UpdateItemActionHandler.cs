/*
 * Handles update for items and relationships through IUpdateItem. The relationship path reports
 * back whether the relationship item type needs a later rebuild of its unique constraint or keyed
 * name.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("update")]
[ItemRelationshipAction("update")]
[SoapAction("UpdateItem")]
internal sealed class UpdateItemActionHandler : IActionHandler, IItemRelationshipActionHandler
{
    private readonly IUpdateItem _updateItem;

    public UpdateItemActionHandler(IUpdateItem updateItem)
    {
        _updateItem = updateItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _updateItem.UpdateItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // The relationship type name goes first and the source type name second. The flags on
        // these instructions are read after UpdateItem returns.
        var instructions = new UpdateItemInstructions(relItInfo.Name, sourceItInfo.Name);
        _updateItem.UpdateItem(relDom, instructions, outDom);
        // Flags are OR-merged: a true on applyItemRelsInstructions stays true, and a false turns
        // true only if this update needs a unique constraint rebuild.
        applyItemRelsInstructions.RebuildUniqueConstraintForItemType = applyItemRelsInstructions.RebuildUniqueConstraintForItemType || instructions.RebuildUniqueConstraint;
        // && binds tighter than ||. For example, RebuildKeyedName true with
        // PostponeKeyedNameRebuilding true raises the flag, while RebuildKeyedName true with
        // PostponeKeyedNameRebuilding false leaves a false flag false.
        applyItemRelsInstructions.RebuildKeyedNameOnItemType = applyItemRelsInstructions.RebuildKeyedNameOnItemType || instructions.PostponeKeyedNameRebuilding && instructions.RebuildKeyedName;
    }
}
