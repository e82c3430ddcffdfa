using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Lifecycle.Abstractions.Internal.ItemStateSetting;

/// <summary>
/// After an update gave an item another default lifecycle map (its classification changed), puts
/// the item into the start state of the new map, or into no state when the new classification has
/// no map. The old state, released flag and map id describe the item before the update.
/// </summary>
internal sealed record SetLifeCycleMapStartState(
        ItemTypeInfo ItemType,
        string ItemId,
        string OldCurrentStateId,
        bool OldIsReleased,
        string OldLifeCycleMapId,
        LifeCycleMapInfo NewLifeCycleMap)
    : IAction;

internal sealed class SetLifeCycleMapStartStateHandler : IActionHandler<SetLifeCycleMapStartState>
{
    private readonly ILifecycle _lifecycle;

    public SetLifeCycleMapStartStateHandler(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public void Invoke(SetLifeCycleMapStartState action)
    {
        _lifecycle.SetItemState(action.ItemType, new[] { action.ItemId }, null, action.NewLifeCycleMap?.StartStateID, new SetItemStateInstructions());
    }
}
