/*
 * Pairs an edit request record, holding input and output XmlDocuments, with a handler that passes
 * both documents straight to the two-document EditItem overload of IEditItemModule.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("edit")]
[SoapAction("EditItem")]
sealed record EditItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class EditItemHandler : IActionHandler<EditItem> {

    private readonly IEditItemModule _editItem;

    public EditItemHandler(IEditItemModule editItem){
        this._editItem = editItem;
    }
    public void Invoke(EditItem action) {
        _editItem.EditItem(action.InDom, action.OutDom);
    }
}
