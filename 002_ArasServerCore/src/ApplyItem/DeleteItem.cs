/*
 * Defines the plain delete action and one handler that serves both it and the relationship delete
 * action. The handler sends each to the injected IDelete service's DeleteItem with an input and an
 * output document.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemActionAttribute("delete")]
[SoapActionAttribute("DeleteItem")]
internal sealed record DeleteItem : IAction
{
    public DeleteItem(XmlDocument InDom, XmlDocument OutDom)
    {
        this.InDom = InDom;
        this.OutDom = OutDom;
    }

    public XmlDocument InDom { get; init; }

    public XmlDocument OutDom { get; init; }

    public void Deconstruct(out XmlDocument InDom, out XmlDocument OutDom)
    {
        InDom = this.InDom;
        OutDom = this.OutDom;
    }
}

internal sealed class DeleteItemHandler :
    IActionHandler<DeleteItem>,
    IActionHandler<DeleteItemRelationship>
{
    private readonly IDelete _deleteItem;

    public DeleteItemHandler(IDelete deleteItem) => _deleteItem = deleteItem;

    public void Invoke(DeleteItem action) => _deleteItem.DeleteItem(action.InDom, action.OutDom);

    /// <summary>
    /// For a relationship delete, the relationship document RelDom takes the place of InDom as the
    /// input passed to DeleteItem.
    /// </summary>
    public void Invoke(DeleteItemRelationship action) =>
        _deleteItem.DeleteItem(action.RelDom, action.OutDom);
}
