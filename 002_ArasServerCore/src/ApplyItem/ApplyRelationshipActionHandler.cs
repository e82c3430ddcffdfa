using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Carries a relationship action written as an IItemRelationshipActionHandler class to the
/// processor, as ApplyActionHandler does for the other handler classes. Made by
/// AutofacActionsFactory, never keyed by name.
/// </summary>
internal sealed record ApplyRelationshipActionHandler(IItemRelationshipActionHandler Handler, XmlDocument RelDom, XmlDocument OutDom,
    ItemTypeInfo SourceItInfo, ItemTypeInfo RelItInfo, ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class ApplyRelationshipActionHandlerHandler : IActionHandler<ApplyRelationshipActionHandler>
{
    public void Invoke(ApplyRelationshipActionHandler action) =>
        action.Handler.Apply(action.RelDom, action.OutDom, action.SourceItInfo, action.RelItInfo, action.ApplyItemRelsInstructions);
}
