/*
 * Handles TrackAddItemChange by reporting its item ids to the change tracker as a New change under
 * the action name "Add". BeforeAction and AfterAction are called back to back, and the state
 * returned by the first is passed to the second.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;
internal sealed class TrackAddItemChangeHandler
    : IActionHandler<TrackAddItemChange>
{
    /// <summary>
    /// Action name passed to both tracker calls so they pair up.
    /// </summary>
    private const string AddItemChange = "Add";
    private readonly IChangeTracker _changeTracker;

    public TrackAddItemChangeHandler(IChangeTracker changeTracker)
    {
        _changeTracker = changeTracker;
    }
    public void Invoke(TrackAddItemChange action)
    {
        ItemTypeInfo itemTypeInfo = action.ItemTypeInfo;
        string[] itemIds = action.ItemIds;
        IActionState state =
            _changeTracker.BeforeAction(AddItemChange, ChangeType.New, itemTypeInfo, itemIds);

        // No work happens between the two tracker calls; null is passed for the extra argument.
        _changeTracker.AfterAction(AddItemChange, ChangeType.New, itemTypeInfo, itemIds, null, state);
    }
}
