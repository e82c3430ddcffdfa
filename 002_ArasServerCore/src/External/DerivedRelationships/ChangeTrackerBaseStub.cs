using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;

namespace Aras.Server.Core.External.DerivedRelationships
{
    /// <summary>
    /// Tracker that does nothing, used when the change tracking assembly cannot be loaded. Its
    /// methods do no work, and CreateTemporaryUnidrRelationships throws.
    /// </summary>
    internal class ChangeTrackerBaseStub : IDerivedRelationshipsChangeTracker
    {
        public void AfterAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist, IActionState actionState) { }

        public IActionState BeforeAction(ChangeTracker.Actions action, ItemTypeInfo itemType, string[] idlist)
        {
            // Returns a null state, which AfterAction then receives unchanged.
            return null;
        }

        public void FlushTracks(IReadOnlyCollection<ChangeTracker.ItemChange> allItemChanges) { }

        public void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, IReadOnlyDictionary<string, string> newIdByOldId)
        {
            throw new System.NotSupportedException();
        }
    }
}
