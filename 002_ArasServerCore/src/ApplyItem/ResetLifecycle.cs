using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "resetLifecycle": resets the item's lifecycle through ILifecycle.
/// </summary>
[ItemAction("resetLifecycle")]
internal sealed record ResetLifecycle(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ResetLifecycleHandler(ILifecycle lifecycle) : IActionHandler<ResetLifecycle>
{
    public void Invoke(ResetLifecycle action) => lifecycle.ResetLifecycle(action.InDom, action.OutDom);
}
