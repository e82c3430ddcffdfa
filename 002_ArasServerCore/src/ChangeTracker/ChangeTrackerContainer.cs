/*
 * Forwards each item action to two trackers in order, first the history tracker and then the
 * derived-relationships tracker, in both BeforeAction and AfterAction. The state that BeforeAction
 * returns comes from the history tracker alone, and callers hand it back to AfterAction. The
 * Actions overloads turn the enum into its name and a ChangeType before calling the string-based
 * methods. The AfterAction overload also flattens the comment parameters into a dictionary first.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;
using ChangeType = Aras.Server.Core.Abstractions.Internal.ChangeType;
using HistoryActionState = Aras.Server.Core.History.HistoryActionState;

namespace Aras.Server.Core.ChangeTracker
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
        "CA1063:ImplementIDisposableCorrectly", Justification = "There is no dispose because change trackers need to live for the whole session.")]
    internal class ChangeTrackerContainer : IChangeTracker
    {
        /// <summary>
        /// Produces the action state in BeforeAction and gets it back in AfterAction.
        /// </summary>
        private readonly IHistory _history;
        private readonly IDerivedRelationshipsChangeTracker _derivedRelationshipsTracker;

        public ChangeTrackerContainer(IHistory history, IDerivedRelationshipsChangeTracker changeTracker)
        {
            _history = history;
            _derivedRelationshipsTracker = changeTracker;
        }

        public void AfterAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState)
        {
            // The state must be the one history returned from BeforeAction: any other IActionState
            // implementation makes this cast throw InvalidCastException, while null passes through
            // as null.
            var asHistoryState = (HistoryActionState)actionState;
            // History receives the change type as two flags, so a Modify change leaves both false.
            var isNewAction = changeType == ChangeType.New;
            var isRemovalAction = changeType == ChangeType.Delete;
            _history.AfterAction(actionName, itemType, idlist, actParams, asHistoryState, isNewAction, isRemovalAction);
            _derivedRelationshipsTracker.AfterAction(changeType, itemType, idlist);
        }

        public IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist)
        {
            var isNewAction = changeType != ChangeType.New;
            var actionState = _history.BeforeAction(actionName, itemType, idlist, isNewAction);
            _derivedRelationshipsTracker.BeforeAction(actionName, changeType, itemType, idlist);
            return actionState;
        }

        public IActionState BeforeAction(Actions action, ItemTypeInfo itemType, string[] idlist)
        {
            // Example: Actions.Delete reaches the string overload as the name "Delete" with
            // ChangeType.Delete.
            return BeforeAction(action.ToString(), GetChangeType(action), itemType, idlist);
        }

        public void AfterAction(Actions action, ItemTypeInfo itemType, string[] idlist, ActionCommentParams actParams, IActionState actionState)
        {
            // Stays null when no comment parameters are given, so history then receives null
            // rather than an empty dictionary.
            Dictionary<string, string> parameters = null;
            if (actParams != null)
            {
                parameters = new Dictionary<string, string>();
                for (var i = 0; i < actParams.Count; i++)
                {
                    // Indexer assignment lets a repeated name keep its last value: names "a", "a"
                    // with values "1", "2" give {"a": "2"}.
                    parameters[actParams.GetName(i)] = actParams.GetValue(i);
                }
            }

            AfterAction(action.ToString(), GetChangeType(action), itemType, idlist, parameters, actionState);
        }

        /// <summary>
        /// Add makes new items and Delete removes them; every other action modifies items.
        /// </summary>
        private static ChangeType GetChangeType(Actions action)
        {
            switch (action)
            {
                case Actions.Add:
                    return ChangeType.New;
                case Actions.Delete:
                    return ChangeType.Delete;
                default:
                    return ChangeType.Modify;
            }
        }
    }
}
