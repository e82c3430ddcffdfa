/*
 * Updates a relationship item through the update-item service, then merges the rebuild flags from
 * that update into the instructions shared across the relationship pass.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemRelationshipAction("update")]
internal sealed record UpdateItemRelationship(
    XmlDocument RelDom,
    XmlDocument OutDom,
    ItemTypeInfo SourceItInfo,
    ItemTypeInfo RelItInfo,
    ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class UpdateItemRelationshipHandler(IUpdateItem updateItem) : IActionHandler<UpdateItemRelationship>
{
    public void Invoke(UpdateItemRelationship action)
    {
        ApplyItemRelationshipsInstructions applyItemRelsInstructions = action.ApplyItemRelsInstructions;
        // Per-call instructions carry the relationship and source item type names, and the flags
        // read below come from this object after the update call.
        UpdateItemInstructions updateItemInstructions = new(action.RelItInfo.Name, action.SourceItInfo.Name);

        updateItem.UpdateItem(action.RelDom, updateItemInstructions, action.OutDom);

        // The flags are OR-ed, so a true value set by an earlier relationship is not cleared by a
        // later one.
        applyItemRelsInstructions.RebuildUniqueConstraintForItemType
            = applyItemRelsInstructions.RebuildUniqueConstraintForItemType || updateItemInstructions.RebuildUniqueConstraint;
        // Keyed-name rebuilding is recorded only when the update both asked for it and postponed
        // it; RebuildKeyedName true with PostponeKeyedNameRebuilding false leaves the shared flag
        // as it was.
        applyItemRelsInstructions.RebuildKeyedNameOnItemType
            = applyItemRelsInstructions.RebuildKeyedNameOnItemType || (updateItemInstructions.PostponeKeyedNameRebuilding && updateItemInstructions.RebuildKeyedName);
    }
}
