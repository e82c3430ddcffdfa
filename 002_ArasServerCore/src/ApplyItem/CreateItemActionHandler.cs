/*
 * Handles create as a plain item action, as an item action carrying additional info, and as a
 * relationship action. Each path calls an overload of ICreateItemModule.CreateItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("create")]
[ItemRelationshipAction("create")]
[SoapAction("CreateItem")]
internal sealed class CreateItemActionHandler : IActionHandler, IItemActionWithAdditionalInfoHandler,
    IItemRelationshipActionHandler
{
    private readonly ICreateItemModule _createItem;

    public CreateItemActionHandler(ICreateItemModule createItem)
    {
        _createItem = createItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _createItem.CreateItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument inDom,
        XmlDocument outDom,
        AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
    {
        // lockUnlockItemAdditionalInfo is accepted for the interface but is not passed on.
        _createItem.CreateItem(inDom, addItemAdditionalInfo, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // The relationship path uses the same two-argument overload as the plain path. The type
        // infos and applyItemRelsInstructions therefore have no effect, and no rebuild flags are
        // raised.
        _createItem.CreateItem(relDom, outDom);
    }
}
