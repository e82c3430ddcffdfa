/*
 * Loads and caches, for one item type, the rows linking classification trees to it, as a read-only
 * list. GetInstance runs the query. GetKey builds the cache key from the item type id and the
 * region id. GetItemTypeDependencies names the item types tied to that region, and
 * GetGuidsItemDependsOn lists the ids the cached entry depends on.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class XClassificationTreeItemTypeRelationshipsList : ReadOnlyCollection<XClassificationTreeItemType>, ICacheable
    {
        internal const string RegionId = "B02D54D249DE4915B203A625B277A8FF";

        internal XClassificationTreeItemTypeRelationshipsList(IList<XClassificationTreeItemType> classificationTrees)
            : base(classificationTrees)
        {
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "xClassificationTree",
                "xClassificationTree_ItemType",
                "ItemType"
            }, RegionId);
        }

        /// <summary>
        /// The item type id sits between a fixed name and RegionId, so each item type gets its own
        /// key within the region.
        /// </summary>
        internal static ArrayList GetKey(string itemTypeId)
        {
            return new ArrayList
            {
                "GetXClassificationTreeItemTypeRelationshipsList",
                itemTypeId,
                RegionId
            };
        }

        internal static XClassificationTreeItemTypeRelationshipsList GetInstance(
            string itemTypeId,
            IInnovatorDatabase innovatorDatabase)
        {
            var classificationTrees = new List<XClassificationTreeItemType>();

            // The item type id is matched against related_id through criteria parameters, not
            // written into the SQL text; only the quoted table name is inserted into the text.
            var criteria = new ItemCriteria(null, "related_id", itemTypeId);
            var innDbParams = new InnovatorDBCommandParameterCollection(criteria);
            var query = FormattableString.Invariant($@"
SELECT    source_id, id, related_id
FROM      {innovatorDatabase.QuoteName("xClassificationTree_ItemType")}
WHERE     {criteria.SqlClause}");

            using (var rs = innovatorDatabase.ExecuteSelectCommand(query, innDbParams))
            {
                while (!rs.Eof)
                {
                    classificationTrees.Add(XClassificationTreeItemType.Create(rs));
                    rs.MoveNext();
                }
            }

            return new XClassificationTreeItemTypeRelationshipsList(classificationTrees);
        }

        /// <summary>
        /// Example: two rows give [itemTypeId, id1, treeId1, id2, treeId2], which fills the
        /// reserved capacity of 2 * 2 + 1 exactly. An empty list returns an empty array before
        /// this[0] is read.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            if (Count == 0)
            {
                return System.Array.Empty<string>();
            }

            var guids = new List<string>(2 * Count + 1);

            //there is a 1-1 relationship between ItemType and classificationTrees, thus it is sufficient to list it once
            guids.Add(this[0].ItemTypeId);
            
            for (int i = 0; i < Count; ++i)
            {
                var classificationTreeItemType = this[i];
                guids.Add(classificationTreeItemType.Id);
                guids.Add(classificationTreeItemType.TreeId);
            }

            return guids.ToArray();
        }
    }
}
