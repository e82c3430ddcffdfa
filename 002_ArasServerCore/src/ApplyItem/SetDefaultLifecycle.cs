using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Item action "setDefaultLifecycle": sets the item type's default lifecycle through ILifecycle.
/// </summary>
[ItemAction("setDefaultLifecycle")]
internal sealed record SetDefaultLifecycle(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class SetDefaultLifecycleHandler(ILifecycle lifecycle) : IActionHandler<SetDefaultLifecycle>
{
    public void Invoke(SetDefaultLifecycle action) => lifecycle.SetDefaultLifecycle(action.InDom, action.OutDom);
}
