/*
 * Defines the purge action for a single item and a handler that also serves
 * PurgeItemRelationships, routing both to the injected IDelete service's PurgeItem.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemActionAttribute("purge")]
[SoapActionAttribute("PurgeItem")]
internal sealed record PurgeItem : IAction
{
    public PurgeItem(XmlDocument InDom, XmlDocument OutDom)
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

internal sealed class PurgeItemHandler :
    IActionHandler<PurgeItem>,
    IActionHandler<PurgeItemRelationships>
{
    private readonly IDelete _deleteItem;

    public PurgeItemHandler(IDelete deleteItem) => _deleteItem = deleteItem;

    /// <summary>
    /// A new DeleteItemInstructions built with its parameterless constructor is passed on each
    /// call, so each purge gets its own instance.
    /// </summary>
    public void Invoke(PurgeItem action) =>
        _deleteItem.PurgeItem(action.InDom, action.OutDom, new DeleteItemInstructions());

    /// <summary>
    /// The relationship variant passes RelDom as the input document.
    /// </summary>
    public void Invoke(PurgeItemRelationships action) =>
        _deleteItem.PurgeItem(action.RelDom, action.OutDom, new DeleteItemInstructions());
}
