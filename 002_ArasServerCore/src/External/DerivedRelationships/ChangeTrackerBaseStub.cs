/*
 * Acts as a derived-relationships change tracker that records nothing: the after-action and flush
 * hooks do nothing, and BeforeAction yields no state.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;

namespace Aras.Server.Core.External.DerivedRelationships
{
    internal class ChangeTrackerBaseStub : IDerivedRelationshipsChangeTracker
    {
        public void AfterAction(ChangeType changeType, ItemTypeInfo itemType, string[] idlist) { }

        public IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist)
        {
            // Returns a null state.
            return null;
        }

        public void FlushTracks(IReadOnlyCollection<ChangeTracker.ItemChange> allItemChanges) { }

        /// <summary>
        /// Creating temporary relationships is refused, so any caller reaching this on the stub
        /// gets NotSupportedException.
        /// </summary>
        public void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, IReadOnlyDictionary<string, string> newIdByOldId)
        {
            throw new System.NotSupportedException();
        }
    }
}
