/*
 * Holds the history and derived-relationship sub-states and the parsed change-tracking options for
 * one action.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ChangeTracker
{
    class ActionState : IActionState
    {
        internal IActionState HistoryActionState { get; set; }
        internal IActionState DerivedRelationshipsActionState { get; set; }
        internal TrackOptions TrackOptions { get; set; }
    }
}
