using System;
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal.Reseting;

/// <summary>
/// Resets groups of items, keyed by (current state, classification), to a start state. The result
/// maps each reset item id to its old and new state and map.
/// </summary>
internal sealed record ResetLifecycleDefaultImplementation(
        ItemTypeInfo ItemType,
        Dictionary<Tuple<string, string>, HashSet<string>> ItemsToProcess,
        ResetDefaultLifecycleInfo.LifecycleResetType ResetType,
        bool TemporaryFlag)
    : IAction<Dictionary<string, ResetDefaultLifecycleInfo>>;

internal sealed class ResetLifecycleDefaultImplementationHandler : IActionHandler<ResetLifecycleDefaultImplementation, Dictionary<string, ResetDefaultLifecycleInfo>>
{
    private readonly ILifecycle _lifecycle;

    public ResetLifecycleDefaultImplementationHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public Dictionary<string, ResetDefaultLifecycleInfo> Invoke(ResetLifecycleDefaultImplementation action)
    {
        return _lifecycle.ResetLifecycle_DefaultImplementation(action.ItemType, action.ItemsToProcess, action.ResetType, action.TemporaryFlag);
    }
}
