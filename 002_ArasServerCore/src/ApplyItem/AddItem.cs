/*
 * Binds the "add" and "AddItem" item actions and the AddItem SOAP action to one record, whose
 * handler passes its input and output documents to the injected IAddItem service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("add")]
[ItemAction("AddItem")]
[SoapAction("AddItem")]
internal sealed record AddItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class AddItemHandler : IActionHandler<AddItem>
{
    private readonly IAddItem _addItem;

    public AddItemHandler(IAddItem addItem)
    {
        _addItem = addItem;
    }

    public void Invoke(AddItem action)
    {
        _addItem.AddItem(action.InDom, action.OutDom);
    }
}
