using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "promoteItem" (also "PromoteItem"), passed to ILifecycle as the SOAP action is.
/// </summary>
[ItemAction("promoteItem")]
[ItemAction("PromoteItem")]
internal sealed record PromoteItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class PromoteItemHandler(ILifecycle lifecycle) : IActionHandler<PromoteItem>
{
    public void Invoke(PromoteItem action) => lifecycle.PromoteItem(action.InDom, action.OutDom);
}
