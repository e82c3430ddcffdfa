/*
 * Edits a relationship item by building edit instructions from the relationship and source item
 * type names. It then runs the edit on the relationship document and merges the rebuild flags that
 * the edit set into the shared ApplyItemRelationshipsInstructions.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("edit")]
sealed record EditItemRelationship(XmlDocument RelDom, XmlDocument OutDom, ItemTypeInfo SourceItInfo, ItemTypeInfo RelItInfo, ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class EditItemRelationshipHandler : IActionHandler<EditItemRelationship> {

    private readonly IEditItemModule _editItem;

    public EditItemRelationshipHandler(IEditItemModule editItem){
        this._editItem = editItem;
    }
    public void Invoke(EditItemRelationship action) {
        var applyInstructions = action.ApplyItemRelsInstructions;
        var instructions = new EditItemInstructions(new UpdateItemInstructions(
            action.RelItInfo.Name,
            action.SourceItInfo.Name));
        _editItem.EditItem(action.RelDom, instructions, action.OutDom);
        // These flags are read only after EditItem has filled them. The OR-assignment keeps a
        // shared flag that is already true set, so an edit can raise it but never clear it.
        applyInstructions.RebuildUniqueConstraintForItemType |= instructions.UpdateInstructions.RebuildUniqueConstraint;
        // The keyed name rebuild is recorded only when both flags are true; for example, true and
        // false gives false.
        applyInstructions.RebuildKeyedNameOnItemType |= (instructions.UpdateInstructions.PostponeKeyedNameRebuilding && instructions.UpdateInstructions.RebuildKeyedName);
    }
}
