using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal.ItemStateSetting;

/// <summary>
/// Moves the listed items of an item type into a lifecycle state, through the transition when one
/// is given (a null transition id means a reset path).
/// </summary>
internal sealed record SetItemState(
        ItemTypeInfo ItemType,
        IList<string> IdList,
        string TransitionId,
        string NewStateId,
        SetItemStateInstructions Instructions)
    : IAction;

internal sealed class SetItemStateHandler : IActionHandler<SetItemState>
{
    private readonly ILifecycle _lifecycle;

    public SetItemStateHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public void Invoke(SetItemState action)
    {
        _lifecycle.SetItemState(action.ItemType, action.IdList, action.TransitionId, action.NewStateId, action.Instructions);
    }
}
