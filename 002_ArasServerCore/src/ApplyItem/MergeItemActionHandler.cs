/*
 * Handles merge as a plain item action, as an item action with additional info, and as a
 * relationship action, all through IMergeItemModule.MergeItem overloads.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("merge")]
[ItemRelationshipAction("merge")]
[SoapAction("MergeItem")]
internal sealed class MergeItemActionHandler : IActionHandler, IItemActionWithAdditionalInfoHandler,
    IItemRelationshipActionHandler
{
    private readonly IMergeItemModule _mergeItem;

    public MergeItemActionHandler(IMergeItemModule mergeItem)
    {
        _mergeItem = mergeItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // outDom is passed by ref. Any document MergeItem assigns lands only in this parameter,
        // not in the caller's variable.
        _mergeItem.MergeItem(inDom, ref outDom);
    }

    public void Apply(
        XmlDocument inDom,
        XmlDocument outDom,
        AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
    {
        // This overload takes outDom by value and drops lockUnlockItemAdditionalInfo.
        _mergeItem.MergeItem(inDom, addItemAdditionalInfo, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // The relationship path ignores the type infos and applyItemRelsInstructions, so a merged
        // relationship raises no rebuild flags.
        _mergeItem.MergeItem(relDom, ref outDom);
    }
}
