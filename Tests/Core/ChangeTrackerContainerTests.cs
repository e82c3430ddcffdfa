/*
 * Checks that ChangeTrackerContainer forwards each action to both the history and the
 * derived-relationship tracker, translating the action into each one's terms. Two recording fakes
 * log every call as text. The tests pair BeforeAction with AfterAction and pass the state from the
 * first into the second. Promote is expected to read from the database, count as a modification
 * and pass its comment to history. Add skips the database and counts as new, while Delete reads
 * from the database and counts as removed.
 */
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ChangeTracker;
using Xunit;

namespace Aras.Tests.Core;

public class ChangeTrackerContainerTests
{
    private sealed class RecordingHistory : IHistory
    {
        public readonly List<string> Calls = new();
        public Dictionary<string, string>? Params;

        public IActionState BeforeAction(string action, ItemTypeInfo itemType, IList<string> idlist, bool doGetInfoFromDb)
        {
            Calls.Add($"before {action} fromDb={doGetInfoFromDb}");
            // Returns an actual history state, so the container has a state to pass back later.
            return new History.HistoryActionState();
        }

        public void AfterAction(string action, ItemTypeInfo itemType, string[] idlist, Dictionary<string, string> actParams, IActionState actionState, bool isItemNew, bool isItemTheSame)
        {
            // isItemTheSame is logged under the label removed. The tests expect it to be true only
            // for Delete.
            Calls.Add($"after {action} new={isItemNew} removed={isItemTheSame}");
            Params = actParams;
        }
    }

    private sealed class RecordingDerivedTracker : IDerivedRelationshipsChangeTracker
    {
        public readonly List<string> Calls = new();

        public IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist)
        {
            Calls.Add($"before {actionName} {changeType}");
            return null!;
        }

        public void AfterAction(ChangeType changeType, ItemTypeInfo itemType, string[] idlist) => Calls.Add($"after {changeType}");

        public void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, IReadOnlyDictionary<string, string> newIdByOldId)
        {
        }
    }

    [Fact]
    public void APromotionWritesHistoryWithItsCommentsAsAModification()
    {
        var history = new RecordingHistory();
        var derived = new RecordingDerivedTracker();
        IChangeTracker tracker = new ChangeTrackerContainer(history, derived);
        var ids = new[] { "A1" };

        var state = tracker.BeforeAction(Actions.Promote, null!, ids);
        tracker.AfterAction(Actions.Promote, null!, ids, new History.PromoteParams("Released by QA"), state);

        Assert.Equal(new[] { "before Promote fromDb=True", "after Promote new=False removed=False" }, history.Calls);
        Assert.Equal(new[] { "before Promote Modify", "after Modify" }, derived.Calls);
        // The promotion comment reaches history as the only entry in the action parameters.
        Assert.Equal("Released by QA", Assert.Single(history.Params!).Value);
    }

    [Fact]
    public void AddAndDeleteAreTrackedAsNewAndRemovedItems()
    {
        var history = new RecordingHistory();
        var derived = new RecordingDerivedTracker();
        IChangeTracker tracker = new ChangeTrackerContainer(history, derived);
        var ids = new[] { "A1" };

        // BeforeAction runs first because it is an argument, so each pair is called in order. Null
        // action parameters are passed for both Add and Delete.
        tracker.AfterAction(Actions.Add, null!, ids, null!, tracker.BeforeAction(Actions.Add, null!, ids));
        tracker.AfterAction(Actions.Delete, null!, ids, null!, tracker.BeforeAction(Actions.Delete, null!, ids));

        Assert.Equal(new[]
        {
            "before Add fromDb=False", "after Add new=True removed=False",
            "before Delete fromDb=True", "after Delete new=False removed=True",
        }, history.Calls);
        Assert.Equal(new[] { "before Add New", "after New", "before Delete Delete", "after Delete" }, derived.Calls);
        // Params stays null because the fake stores whatever AfterAction receives, and both
        // actions passed null.
        Assert.Null(history.Params);
    }
}
