/*
 * Holds the cached description of one item type: identity, labels, icons, permissions, versioning
 * and relationship flags, polymorphic morphae id lists, and lists tied to its class structure. The
 * internal constructor fixes almost every value; only SourceIdIfRelationship, OrderBy,
 * DefaultPermissionId and TeamId can change afterwards. GetKey and GetItemTypeDependencies build
 * the cache key and the item type region for an entry. GetGuidsItemDependsOn gathers the item
 * type's own id together with its morphae ids and, for relationships using source access, the
 * source id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aras.IOME;

namespace Aras.Server.Core
{
    [Serializable]
    public class ItemTypeInfo : ICacheable
    {
        internal string LabelPlural { get; }

        internal string CloseIcon { get; }

        internal string LargeIcon { get; }

        internal string PermissionId { get; }

        internal string Class_structure { get; }

        internal string StructureView { get; }

        internal string KeyedName { get; }

        internal bool Core { get; }

        internal bool HideWhereUsed { get; }

        internal bool UseSrcAccess { get; }

        /// <summary>
        /// -1 is the value when no page size is given.
        /// </summary>
        internal int DefaultPageSize { get; }

        internal ClassableStrings CanAddIdentityIDs { get; }

        /// <summary>
        /// Read by GetGuidsItemDependsOn only when the type is a relationship that uses source
        /// access.
        /// </summary>
        internal string SourceIdIfRelationship { get; set; }

        internal List<string> OrderBy { get; set; }

        internal bool AllowPrivatePermission { get; }

        internal ClassStructure ClassStructure { get; }

        internal ItemsAffectedByFloating ItemsAffectedByFloating { get; }

        private string _defaultPermissionId;
        internal string DefaultPermissionId { get => _defaultPermissionId; set => _defaultPermissionId = value; }

        internal bool EnforceDiscovery { get; }

        internal string HistoryTemplateId { get; }

        internal string Id { get; }

        internal ImplementationType ImplementationType { get; }

        internal string InstanceData { get; }

        internal bool IsDependent { get; }

        internal bool IsRelationship { get; }

        /// <summary>
        /// False when MorphaeSourceIds is the default null.
        /// </summary>
        internal bool IsUsedInPolymorphic => MorphaeSourceIds != null && MorphaeSourceIds.Any();

        internal bool IsVersionable { get; }

        internal bool IsRelationshipAndUseSrcAccess => IsRelationship && UseSrcAccess;

        internal string Label { get; }

        internal ClassableStrings LCMapIDs { get; }

        internal IReadOnlyCollection<string> MorphaeSourceIds { get; }

        internal IReadOnlyCollection<string> MorphaeRelatedIds { get; }

        internal string Name { get; }

        internal string OpenIcon { get; }

        internal IList<string> PossibleIDsInPropertyDataSource
        {
            get
            {
                // A new list is built on each call, with the item type's own id first and then any
                // morphae source ids. Id "P" with sources "S1" and "S2" gives P, S1, S2.
                var results = new List<string>(1);
                results.Add(Id);
                if (MorphaeSourceIds != null && MorphaeSourceIds.Any())
                {
                    results.AddRange(MorphaeSourceIds);
                }
                return results;
            }
        }

        internal string Revisions { get; }

        internal string TeamId { get; set; }

        internal bool UnlockOnLogout { get; }

        internal VersioningDisciplineType VersioningDisciplineType { get; }

        internal bool VersionItemOnPropertyFloat { get; }

        internal virtual bool HideItemTypeInstancesInWhereUsedAndStructure => false;

        /// <summary>
        /// Only Table and Federated implementations report a table.
        /// </summary>
        internal virtual bool HasTable => ImplementationType == ImplementationType.Table
                    || ImplementationType == ImplementationType.Federated;

        /// <summary>
        /// Passes, in order, exactly the internal constructor's defaults apart from id, name and
        /// instanceData. The result equals a call that names only those three.
        /// </summary>
        public ItemTypeInfo(string id, string name, string instanceData) :
            this(
                ImplementationType.Table,
                id,
                ItemsAffectedByFloating.AllItems,
                name,
                false,
                null,
                null,
                false,
                -1,
                false,
                instanceData,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                VersioningDisciplineType.None,
                null,
                null,
                null,
                "",
                null,
                false,
                false,
                false,
                false,
                null)
        {
        }

        /// <summary>
        /// Every parameter is optional, so callers name just the values they need. Each value is
        /// stored as given, with no null checks.
        /// </summary>
        internal ItemTypeInfo(
            ImplementationType implementationType = ImplementationType.Table,
            string id = null,
            ItemsAffectedByFloating itemsAffectedByFloating = ItemsAffectedByFloating.AllItems,
            string name = null,
            bool allowPrivatePermission = false,
            string class_structure = null,
            string closeIcon = null,
            bool core = false,
            int defaultPageSize = -1,
            bool hideWhereUsed = false,
            string instanceData = null,
            bool isDependent = false,
            bool isRelationship = false,
            bool isVersionable = false,
            string keyedName = null,
            string label = null,
            string labelPlural = null,
            string largeIcon = null,
            VersioningDisciplineType versioningDisciplineType = VersioningDisciplineType.None,
            string openIcon = null,
            string permissionId = null,
            string revisions = null,
            string historyTemplateId = "",
            string structureView = null,
            bool unlockOnLogout = false,
            bool useSrcAccess = false,
            bool enforceDiscovery = false,
            bool versionItemOnPropertyFloat = false,
            ClassStructure classStructure = null,
            ClassableStrings canAddIdentityIDs = null,
            ClassableStrings lCMapIDs = null,
            IReadOnlyCollection<string> morphaeRelatedIds = null,
            IReadOnlyCollection<string> morphaeSourceIds = null,
            string teamId = null)
        {
            ImplementationType = implementationType;
            Id = id;
            ItemsAffectedByFloating = itemsAffectedByFloating;
            Name = name;
            AllowPrivatePermission = allowPrivatePermission;
            Class_structure = class_structure;
            CloseIcon = closeIcon;
            Core = core;
            DefaultPageSize = defaultPageSize;
            HideWhereUsed = hideWhereUsed;
            InstanceData = instanceData;
            IsDependent = isDependent;
            IsRelationship = isRelationship;
            IsVersionable = isVersionable;
            KeyedName = keyedName;
            Label = label;
            LabelPlural = labelPlural;
            LargeIcon = largeIcon;
            VersioningDisciplineType = versioningDisciplineType;
            OpenIcon = openIcon;
            PermissionId = permissionId;
            Revisions = revisions;
            // historyTemplateId defaults to "" rather than null.
            HistoryTemplateId = historyTemplateId;
            StructureView = structureView;
            UnlockOnLogout = unlockOnLogout;
            UseSrcAccess = useSrcAccess;
            EnforceDiscovery = enforceDiscovery;
            VersionItemOnPropertyFloat = versionItemOnPropertyFloat;
            ClassStructure = classStructure;
            CanAddIdentityIDs = canAddIdentityIDs;
            LCMapIDs = lCMapIDs;
            MorphaeRelatedIds = morphaeRelatedIds;
            MorphaeSourceIds = morphaeSourceIds;
            TeamId = teamId;
        }

        internal string GetLabelForDisplay()
        {
            // Falls back to Name only when Label is null; an empty label is still returned.
            return Label ?? Name;
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // The region has no region id, so it equals any other region built from the same two
            // names with a null id.
            return new CacheItemTypeRegion(new[] { "Allowed Permission", "ItemType" });
        }

        internal static ArrayList GetKey(string id)
        {
            // The list has capacity 3 but holds two entries: the literal operation name and the
            // id.
            return new ArrayList(3)
            {
                "GetItemType",
                id
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            // A morphae collection that is not set counts as empty here.
            IReadOnlyCollection<string> sourceIds = MorphaeSourceIds ?? Array.Empty<string>();
            IReadOnlyCollection<string> relatedIds = MorphaeRelatedIds ?? Array.Empty<string>();
            // The capacity covers the own id, all morphae ids and the optional source id.
            var tmp = new List<string>(2 + sourceIds.Count + relatedIds.Count);

            tmp.Add(this.Id);
            tmp.AddRange(sourceIds);
            tmp.AddRange(relatedIds);
            // The source id is appended as is, even when it was never set and is null. Id "X",
            // sources ["S1"], no related ids and source id "P" give X, S1, P.
            if (IsRelationshipAndUseSrcAccess)
            {
                tmp.Add(SourceIdIfRelationship);
            }
            return tmp.ToArray();
        }
    }
}
