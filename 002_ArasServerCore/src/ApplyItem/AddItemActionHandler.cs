/*
 * Routes add requests to IAddItem in three ways, chosen by the interface the caller uses: a plain
 * item add, an item add carrying additional info, or a relationship add.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// The four attributes give the names this handler is declared for: two item action spellings, one
/// relationship action and one SOAP action.
/// </summary>
[ItemAction("AddItem")]
[ItemAction("add")]
[ItemRelationshipAction("add")]
[SoapAction("AddItem")]
internal sealed class AddItemActionHandler : IActionHandler,
    IItemActionWithAdditionalInfoHandler, IItemRelationshipActionHandler
{
    private readonly IAddItem _addItem;

    public AddItemActionHandler(IAddItem addItem)
    {
        _addItem = addItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _addItem.AddItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument inDom,
        XmlDocument outDom,
        AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
    {
        // lockUnlockItemAdditionalInfo is accepted to satisfy the interface but is not passed to
        // AddItem.
        _addItem.AddItem(inDom, addItemAdditionalInfo, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Only the source item type's name reaches AddItemEx. relItInfo and
        // applyItemRelsInstructions are not used, so an add never raises the caller's rebuild
        // flags.
        _addItem.AddItemEx(relDom, outDom, sourceItInfo.Name);
    }
}
