/*
 * Declares a tracker for derived relationship changes, with BeforeAction and AfterAction hooks
 * around each action.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Interfaces
{
    internal interface IDerivedRelationshipsChangeTracker
    {
        IActionState BeforeAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist);

        void AfterAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist,
                IActionState actionState);

        /// <summary>
        /// Unlike the base tracker's flush, this one takes every item change as a read-only
        /// collection.
        /// </summary>
        void FlushTracks(
            IReadOnlyCollection<ChangeTracker.ItemChange> allItemChanges);
        void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, IReadOnlyDictionary<string, string> newIdByOldId);
    }
}
