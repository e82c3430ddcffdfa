/*
 * A variant of the add action that also carries extra add and lock/unlock information. It is
 * tagged with the same "AddItem" and "add" item actions as AddItem but has no SOAP action.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("AddItem")]
[ItemAction("add")]
internal sealed record AddItemWithAdditionalInfo(XmlDocument InDom, XmlDocument OutDom, AddItemInternal.AddItemImplementationAdditionalInfo AddItemAdditionalInfo, LockUnlock.LockUnlockItemAdditionalInfo LockUnlockItemAdditionalInfo) : IAction;

internal sealed class AddItemWithAdditionalInfoHandler : IActionHandler<AddItemWithAdditionalInfo>
{
    private readonly IAddItem _addItem;

    public AddItemWithAdditionalInfoHandler(IAddItem addItem)
    {
        _addItem = addItem;
    }

    public void Invoke(AddItemWithAdditionalInfo action)
    {
        // Calls the AddItem overload that takes the additional add info between the input and
        // output documents.
        _addItem.AddItem(action.InDom, action.AddItemAdditionalInfo, action.OutDom);
    }
}
