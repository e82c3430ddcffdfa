namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Tracks changes for derived relationships, paired before and after an action.
    /// </summary>
    internal interface IDerivedRelationshipsChangeTracker
    {
        IActionState BeforeAction(string actionName, ChangeType changeType, ItemTypeInfo itemType, string[] idlist);

        void AfterAction(ChangeType changeType, ItemTypeInfo itemType, string[] idlist);

        /// <summary>
        /// Each key in newIdByOldId is an old item id and its value is the new id.
        /// </summary>
        void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, IReadOnlyDictionary<string, string> newIdByOldId);
    }
}
