using System.Xml;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal.Entrypoints;

/// <summary>
/// Resets the items the request item names (type and id or idlist) as the reset type says. With
/// DoGetItem the response holds the reset items, otherwise only an item with their idlist.
/// IsPromote tells whether the reset is part of a promotion; the lifecycle service handles both
/// alike.
/// </summary>
internal sealed record ResetLifeCycle(
        XmlDocument InDom,
        XmlDocument OutDom,
        ResetDefaultLifecycleInfo.LifecycleResetType ResetType,
        bool doGetItem,
        bool isPromote)
    : IAction;

internal sealed class ResetLifeCycleHandler : IActionHandler<ResetLifeCycle>
{
    private readonly ILifecycle _lifecycle;

    public ResetLifeCycleHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    /// <summary>
    /// The caller's permissions are checked as for the ResetLifeCycle SOAP action.
    /// </summary>
    public void Invoke(ResetLifeCycle action)
    {
        _lifecycle.ResetLifecycle(action.InDom, action.OutDom, action.ResetType, false, action.doGetItem);
    }
}
