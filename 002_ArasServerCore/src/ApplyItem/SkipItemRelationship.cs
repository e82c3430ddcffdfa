/*
 * Handles relationship entries whose action is get or skip by running the same skip-item module as
 * top-level skipping on the relationship document.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemRelationshipAction("get")]
[ItemRelationshipAction("skip")]
internal sealed record SkipItemRelationship(
    XmlDocument RelDom,
    XmlDocument OutDom,
    ItemTypeInfo SourceItInfo,
    ItemTypeInfo RelItInfo,
    ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class SkipItemRelationshipHandler(ISkipItemModule skipItem) : IActionHandler<SkipItemRelationship>
{
    public void Invoke(SkipItemRelationship action)
    {
        // The shared relationship instructions are left unchanged here.
        skipItem.SkipItem(action.RelDom, action.OutDom);
    }
}
