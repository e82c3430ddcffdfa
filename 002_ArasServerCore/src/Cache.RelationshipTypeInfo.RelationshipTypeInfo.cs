/*
 * Holds one relationship type row as an immutable, serializable cache entry. Every value is set
 * once in the constructor and exposed through get-only properties. RelationshipTypeInfoCreator
 * fills it from a database row, RelationshipTypesInfo indexes many of them, and the ToXml
 * extension writes one back out as an Item element. Besides copying its arguments, the constructor
 * derives UpdateParentOnDelete from the item type name. For the cache it reports the four ids it
 * depends on, and it names the RelationshipType and ItemType types for its cache region.
 */
namespace Aras.Server.Core {
    using System;
    using System.Globalization;

    /// <summary>
    /// Contains data about the particular relationship type in the DB.
    /// </summary>
    [Serializable]
    internal class RelationshipTypeInfo : Aras.IOME.ICacheable {
        #region PublicConstructors

        /// <summary>
        /// Every parameter is optional: strings default to empty, flags to false and the integers
        /// to null, where null means no value was stored. Assignment order matters only for
        /// UpdateParentOnDelete, which reads the ItemTypeName property, so ItemTypeName must be
        /// assigned before it.
        /// </summary>
        internal RelationshipTypeInfo(
            string itemTypeName = "",
            string instanceData = "",
            string parentItemTypeName = "",
            string parentInstanceData = "",
            string relatedItemTypeName = "",
            string relatedInstanceData = "",
            string name = "",
            string relationshipId = "",
            string label = "",
            string id = "",
            string sourceId = "",
            string relatedId = "",
            string behavior = "",
            string gridView = "",
            bool useSrcAccess = false,
            bool relatedIsDependent = false,
            bool isListType = false,
            bool autoSearch = false,
            bool hideInAll = false,
            int? minOccurs = null,
            int? maxOccurs = null,
            int? defaultPageSize = null,
            int? sortOrder = null) {
            ItemTypeName = itemTypeName;
            InstanceData = instanceData;
            ParentItemTypeName = parentItemTypeName;
            ParentInstanceData = parentInstanceData;
            RelatedItemTypeName = relatedItemTypeName;
            RelatedInstanceData = relatedInstanceData;
            Name = name;
            RelationshipId = relationshipId;
            Label = label;
            Id = id;
            SourceId = sourceId;
            RelatedId = relatedId;
            Behavior = behavior;
            GridView = gridView;
            UseSrcAccess = useSrcAccess;
            RelatedIsDependent = relatedIsDependent;
            IsListType = isListType;
            AutoSearch = autoSearch;
            HideInAll = hideInAll;
            // Computed from the already assigned ItemTypeName. For example, an item type name of
            // "Field Event" lower-cases to "field event" and gives true, while "Part" gives false.
            UpdateParentOnDelete = SetUpdateParentOnDelete(ItemTypeName);
            MinOccurs = minOccurs;
            MaxOccurs = maxOccurs;
            DefaultPageSize = defaultPageSize;
            SortOrder = sortOrder;
        }

        #endregion

        #region PublicProperties

        internal bool UpdateParentOnDelete { get; }

        internal string ItemTypeName { get; }

        internal string InstanceData { get; }

        internal string ParentItemTypeName { get; }

        internal string ParentInstanceData { get; }

        internal string RelatedItemTypeName { get; }

        internal string RelatedInstanceData { get; }

        internal string Name { get; }

        internal string RelationshipId { get; }

        internal string Label { get; }

        internal string Id { get; }

        internal string SourceId { get; }

        internal string RelatedId { get; }

        internal string Behavior { get; }

        internal string GridView { get; }

        internal bool UseSrcAccess { get; }

        internal bool RelatedIsDependent { get; }

        internal bool HideInAll { get; }

        internal bool IsListType { get; }

        internal bool AutoSearch { get; }

        internal int? DefaultPageSize { get; }

        internal int? MinOccurs { get; }

        internal int? MaxOccurs { get; }

        internal int? SortOrder { get; }

        #endregion

        /// <summary>
        /// Case-insensitive lookup of the item type name in a fixed set of names. The name is
        /// lower-cased with the invariant culture and then compared ordinally against each
        /// lower-case entry in turn. A null name would fail at ToLower, but the constructor default
        /// and the creator both supply empty strings instead. An empty name matches nothing and
        /// gives false.
        /// </summary>
        private static bool SetUpdateParentOnDelete(string type) {
            string lower = type.ToLower(CultureInfo.InvariantCulture);

            if (string.Equals(lower, "grid event", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "property", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "view", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "toc view", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "item action", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "item report", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "client event", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "morphae", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "discussiontemplate", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "relationshiptype", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "relationship view", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "relationship grid event", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "form event", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "body", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "field", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "field event", StringComparison.Ordinal))
                return true;
            if (string.Equals(lower, "value", StringComparison.Ordinal))
                return true;
            // The last entry is compared and returned directly, so any name not matched by this
            // point yields false.
            return string.Equals(lower, "filter value", StringComparison.Ordinal);
        }

        #region Cache Stuff

        /// <summary>
        /// Returns the four ids in this fixed order. An id that was null in the database arrives
        /// here as an empty string and is still included.
        /// </summary>
        public string[] GetGuidsItemDependsOn() {
            return new string[] { Id, RelatedId, RelationshipId, SourceId };
        }

        /// <summary>
        /// Names the RelationshipType and ItemType item types for this entry's cache region. Unlike
        /// RelationshipTypesInfo, it passes no cache id.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(new[] { "RelationshipType", "ItemType" });
        }

        #endregion
    }
}
