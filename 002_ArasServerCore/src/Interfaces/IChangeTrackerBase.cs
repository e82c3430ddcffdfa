/*
 * Declares change tracking hooks that run before and after actions on a list of item ids.
 */
namespace Aras.Server.Core.Interfaces
{
    internal interface IChangeTrackerBase
    {
        /// <summary>
        /// The IActionState returned here is what AfterAction expects for the same action;
        /// trackOptions defaults to All.
        /// </summary>
        IActionState BeforeAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist,
            ChangeTracker.TrackOptions trackOptions = ChangeTracker.TrackOptions.All);
        void AfterAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist,
            ChangeTracker.ActionCommentParams actParams,
            IActionState actionState);

        void FlushTracks();

        void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, System.Collections.Generic.Dictionary<string, string> newIdByOldId);
    }
}
