/*
 * Handles "add" on a relationship item by sending the relationship document and the output
 * document to IAddItem.AddItemEx.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("add")]
internal sealed record AddItemRelationship(XmlDocument RelDom, XmlDocument OutDom, ItemTypeInfo SourceItInfo, ItemTypeInfo RelItInfo, ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class AddItemRelationshipHandler : IActionHandler<AddItemRelationship>
{
    private readonly IAddItem _addItem;

    public AddItemRelationshipHandler(IAddItem addItem)
    {
        _addItem = addItem;
    }

    public void Invoke(AddItemRelationship action)
    {
        // From SourceItInfo, only the source item type's name is taken, and it becomes the third
        // argument to AddItemEx.
        _addItem.AddItemEx(action.RelDom, action.OutDom, action.SourceItInfo.Name);
    }
}
