/*
 * Handles edit for items and relationships through IEditItemModule. The relationship path also
 * reports back whether the relationship item type needs a later rebuild of its unique constraint
 * or keyed name.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("edit")]
[ItemRelationshipAction("edit")]
[SoapAction("EditItem")]
internal sealed class EditItemActionHandler : IActionHandler, IItemRelationshipActionHandler
{
    private readonly IEditItemModule _editItem;

    public EditItemActionHandler(IEditItemModule editItem)
    {
        _editItem = editItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _editItem.EditItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // The relationship type name goes into UpdateItemInstructions first and the source type
        // name second. The flags on these instructions are read after EditItem returns.
        var instructions = new EditItemInstructions(new UpdateItemInstructions(relItInfo.Name, sourceItInfo.Name));
        _editItem.EditItem(relDom, instructions, outDom);
        // Flags are OR-merged: a true already on applyItemRelsInstructions is kept, and a false
        // becomes true only if this edit asks for it.
        applyItemRelsInstructions.RebuildUniqueConstraintForItemType = applyItemRelsInstructions.RebuildUniqueConstraintForItemType || instructions.UpdateInstructions.RebuildUniqueConstraint;
        // && binds tighter than ||, so the flag is raised only when a keyed-name rebuild is both
        // needed and postponed. For example, RebuildKeyedName true with
        // PostponeKeyedNameRebuilding false leaves a false flag false.
        applyItemRelsInstructions.RebuildKeyedNameOnItemType = applyItemRelsInstructions.RebuildKeyedNameOnItemType || instructions.UpdateInstructions.PostponeKeyedNameRebuilding && instructions.UpdateInstructions.RebuildKeyedName;
    }
}
