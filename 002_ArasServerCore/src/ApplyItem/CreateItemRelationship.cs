/*
 * Handles "create" on a relationship item by reusing the same ICreateItemModule.CreateItem call as
 * a top-level create.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("create")]
internal sealed record CreateItemRelationship(XmlDocument RelDom, XmlDocument OutDom, ItemTypeInfo SourceItInfo, ItemTypeInfo RelItInfo, ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class CreateItemRelationshipHandler : IActionHandler<CreateItemRelationship>
{
    private readonly ICreateItemModule _createItem;

    public CreateItemRelationshipHandler(ICreateItemModule createItem)
    {
        _createItem = createItem;
    }

    public void Invoke(CreateItemRelationship action)
    {
        // The relationship document is passed as the input document, so creating a relationship
        // follows the top-level create path.
        _createItem.CreateItem(action.RelDom, action.OutDom);
    }
}
