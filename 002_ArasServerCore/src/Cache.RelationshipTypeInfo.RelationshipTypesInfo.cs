/*
 * Indexes a list of RelationshipTypeInfo entries by source id, related id, own id, relationship id
 * and name, and serves as one cache entry for the whole set. The constructor fills every index in
 * a single pass. In the same pass it gathers the ids each entry depends on, which
 * GetGuidsItemDependsOn returns. The key and region helpers both carry the same fixed cache id.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    [Serializable]
    internal class RelationshipTypesInfo : Aras.IOME.ICacheable {
        #region Private Constants

        private const string RelationshipTypesInfoCacheId = "A9C5D36B028642E28F43188AF61CA225";

        #endregion

        #region Public Constructors

        internal RelationshipTypesInfo(IList<RelationshipTypeInfo> infos) {
            BySourceId = new Dictionary<string, IList<RelationshipTypeInfo>>();
            ByNullValuedSourceId = new List<RelationshipTypeInfo>();
            ByRelatedId = new Dictionary<string, IList<RelationshipTypeInfo>>();
            ById = new Dictionary<string, RelationshipTypeInfo>();
            ByRelationshipId = new Dictionary<string, RelationshipTypeInfo>();
            // Only the name index ignores case; the id indexes compare keys exactly.
            ByName = new Dictionary<string, RelationshipTypeInfo>(StringComparer.OrdinalIgnoreCase);
            var idsToUpdate = new List<string>();
            foreach (RelationshipTypeInfo info in infos) {
                // This fresh list is only a placeholder. When SourceId is empty, the entry goes to
                // ByNullValuedSourceId, and the following Add targets this list, which is stored
                // nowhere.
                IList<RelationshipTypeInfo> list = new List<RelationshipTypeInfo>();
                if (string.IsNullOrEmpty(info.SourceId))
                    ByNullValuedSourceId.Add(info);
                else if (!BySourceId.TryGetValue(info.SourceId, out list))
                    BySourceId[info.SourceId] = list = new List<RelationshipTypeInfo>();
                list.Add(info);
                // RelatedId has no empty-id branch, so entries without a related id are grouped
                // under the empty-string key.
                if (!ByRelatedId.TryGetValue(info.RelatedId, out list))
                    ByRelatedId[info.RelatedId] = list = new List<RelationshipTypeInfo>();
                list.Add(info);
                // For a repeated key, these unique indexes keep the last entry. For example, of
                // two rows whose names differ only in case, ByName keeps the later one.
                ById[info.Id] = info;
                ByRelationshipId[info.RelationshipId] = info;
                ByName[info.Name] = info;
                // Each entry adds its four ids, duplicates and empty strings included, so n
                // entries give an array of 4n ids.
                idsToUpdate.AddRange(info.GetGuidsItemDependsOn().ToList());
            }

            _idsToUpdate = idsToUpdate.ToArray();
        }

        #endregion

        #region Public Properties

        internal Dictionary<string, IList<RelationshipTypeInfo>> BySourceId { get; private set; }

        internal IList<RelationshipTypeInfo> ByNullValuedSourceId { get; private set; }

        internal Dictionary<string, IList<RelationshipTypeInfo>> ByRelatedId { get; private set; }

        internal Dictionary<string, RelationshipTypeInfo> ById { get; private set; }

        internal Dictionary<string, RelationshipTypeInfo> ByRelationshipId { get; private set; }

        internal Dictionary<string, RelationshipTypeInfo> ByName { get; private set; }

        #endregion

        #region Cache Stuff

        internal static CacheItemTypeRegion GetItemTypeDependencies() {
            return new CacheItemTypeRegion(
                new[] { "RelationshipType", "ItemType" },
                RelationshipTypesInfoCacheId);
        }

        /// <summary>
        /// The key pairs a fixed lookup label with this class's cache id.
        /// </summary>
        internal static ArrayList GetKey() {
            return new ArrayList { "GetRelationshipTypesInfoFromCache", RelationshipTypesInfoCacheId };
        }

        public string[] GetGuidsItemDependsOn() {
            return _idsToUpdate;
        }

        #endregion

        #region Private Fields
        private readonly string[] _idsToUpdate;

        #endregion
    }
}
