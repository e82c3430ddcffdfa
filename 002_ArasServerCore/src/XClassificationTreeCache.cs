/*
 * Loads classification trees for a batch of ids and wraps each in a cache entry listing the ids it
 * was built from. GetInstance first reads the tree rows into a dictionary keyed by tree id. It
 * then adds the allowed item type links and the ids of classes whose source_id points at each
 * tree, and both of those steps index into that dictionary. The dependency ids are exposed through
 * GetGuidsItemDependsOn, and GetKey and GetTreeIdFromKey share a two-element key layout.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// One cache entry per classification tree, created only through GetInstance's object
    /// initializer.
    /// </summary>
    internal class XClassificationTreeCache : ICacheable
    {
        private const string XClassificationTreeIdCacheId = "FCE36E0EEB3142ADB7A6786F7EE37349";

        /// <summary>
        /// Tree id, tree-to-item-type link ids, the linked item type ids and the ids of classes
        /// belonging to the tree.
        /// </summary>
        private string[] _idsToUpdate;

        internal XClassificationTreeInfo Value { get; private set; }

        /// <summary>
        /// Reads index 1 of a key built by GetKey; a non-string element yields null.
        /// </summary>
        internal static string GetTreeIdFromKey(ArrayList arrayList)
        {
            return arrayList[1] as string;
        }

        internal static ArrayList GetKey(string treeId)
        {
            return new ArrayList { "xClassificationTree", treeId };
        }

        /// <summary>
        /// Region watching the tree table, its item type link table and the class table, since
        /// class rows are read to fill XClassIds.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "xClassificationTree", "xClassificationTree_ItemType", "xClass" }, XClassificationTreeIdCacheId);
        }

        public string[] GetGuidsItemDependsOn()
        {
            return _idsToUpdate;
        }

        /// <summary>
        /// Ids with no tree row produce no entry, so the result can hold fewer trees than
        /// requested.
        /// </summary>
        public static IDictionary<string, XClassificationTreeCache> GetInstance(IList<string> xClassificationTreesIds,
                                                                                IInnovatorDatabase database, ISessionI18nContext sessionI18NContext)
        {
            var xClassificationTreeCacheValues = new Dictionary<string, XClassificationTreeCache>();

            // An empty request returns immediately, with no queries and no criteria built from an
            // empty list.
            if (xClassificationTreesIds.Count == 0)
            {
                return xClassificationTreeCacheValues;
            }

            // Must precede both Populate calls, which look up trees in this dictionary by id.
            var classificationTrees = GetClassificationTreesFromDb(xClassificationTreesIds, database, sessionI18NContext);

            PopulateClassificationTreesByRelatedItemTypes(classificationTrees, database);
            PopulateClassificationTreesByXClassIds(classificationTrees, database);

            foreach (var classificationTree in classificationTrees.Values)
            {
                var ids = new List<string> { classificationTree.Id };
                // Both the link row id and the item type it points to are recorded, so changes to
                // either one are covered by the entry's dependency ids.
                ids.AddRange(classificationTree.AllowedItemTypes.Select(allowedItemType => allowedItemType.Id));
                ids.AddRange(classificationTree.AllowedItemTypes.Select(allowedItemType => allowedItemType.ItemTypeId));
                ids.AddRange(classificationTree.XClassIds);

                // Indexer assignment; a repeated tree id replaces the earlier entry.
                xClassificationTreeCacheValues[classificationTree.Id] = new XClassificationTreeCache
                    {
                        Value = classificationTree,
                        _idsToUpdate = ids.ToArray()
                    };
            }

            return xClassificationTreeCacheValues;
        }

        private static IDictionary<string, XClassificationTreeInfo> GetClassificationTreesFromDb(IList<string> xClassificationTreesIds,
                                                                                                 IInnovatorDatabase database, ISessionI18nContext sessionI18NContext)
        {
            var classificationTrees = new Dictionary<string, XClassificationTreeInfo>();

            var treeCriteria = new ItemCriteria(null, "id", xClassificationTreesIds);
            var parameters = new InnovatorDBCommandParameterCollection(treeCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetClassificationTreesFromDb(treeCriteria, database, sessionI18NContext), parameters))
            {
                while (!dataSet.Eof)
                {
                    var classificationTreeInfo = XClassificationTreeInfo.Create(dataSet);
                    // Dictionary.Add throws if a tree id is returned twice.
                    classificationTrees.Add(classificationTreeInfo.Id, classificationTreeInfo);

                    dataSet.MoveNext();
                }
            }

            return classificationTrees;
        }

        /// <summary>
        /// Appends each link row to its tree's AllowedItemTypes, using the TreeId read from the row
        /// as the dictionary key.
        /// </summary>
        private static void PopulateClassificationTreesByRelatedItemTypes(IDictionary<string, XClassificationTreeInfo> classificationTrees,
                                                                          IInnovatorDatabase database)
        {
            var treeCriteria = new ItemCriteria(null,
                                                "source_id",
                                                new List<string>(classificationTrees.Keys));
            var parameters = new InnovatorDBCommandParameterCollection(treeCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetClassificationTreeItemTypesFromDb(treeCriteria, database), parameters))
            {
                while (!dataSet.Eof)
                {
                    var treeItemTypeInfo = XClassificationTreeItemType.Create(dataSet);
                    classificationTrees[treeItemTypeInfo.TreeId]
                        .AllowedItemTypes
                        .Add(treeItemTypeInfo);

                    dataSet.MoveNext();
                }
            }
        }

        /// <summary>
        /// Records which classes belong to each tree by reading XClass rows whose source_id is one
        /// of the loaded tree ids.
        /// </summary>
        private static void PopulateClassificationTreesByXClassIds(IDictionary<string, XClassificationTreeInfo> classificationTrees,
                                                                   IInnovatorDatabase database)
        {
            var treeCriteria = new ItemCriteria(null,
                                                "source_id",
                                                classificationTrees.Values.Select(xTree => xTree.Id).ToArray());
            var parameters = new InnovatorDBCommandParameterCollection(treeCriteria);

            var sql = FormattableString.Invariant($@"
SELECT    id, source_id
FROM      {database.QuoteName("XClass")}
WHERE     {treeCriteria.SqlClause}");

            using (var dataSet = database.ExecuteSelectCommand(sql, parameters))
            {
                while (!dataSet.Eof)
                {
                    var treeId = (string)dataSet["source_id"];
                    // Each XClass row adds its id to the XClassIds list of the tree named by its
                    // source_id.
                    classificationTrees[treeId].XClassIds.Add((string)dataSet["id"]);

                    dataSet.MoveNext();
                }
            }
        }

        private static string SqlToGetClassificationTreesFromDb(ItemCriteria xTreeCriteria, IInnovatorDatabase database,
                                                                ISessionI18nContext sessionI18NContext)
        {
            // Passes the session-language label column and the default-language label column to
            // the function named by sqlNull(), so the default text is used when the
            // session-language column is null.
            var labelI18N = FormattableString.Invariant($"{database.sqlNull()}({database.QuoteName(I18NHelperStatic.GetRealColumnNm("label", sessionI18NContext))}, {database.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", sessionI18NContext))})");
            // Please don't format this straight string
            return FormattableString.Invariant
                ($@"
SELECT    id,
          name,
          {labelI18N} as label,
          item_number,
          classification_hierarchy,
          select_only_single_class,
          select_only_leaf_class
FROM      {database.QuoteName("xClassificationTree")} {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
WHERE     {xTreeCriteria.SqlClause}");
        }

        /// <summary>
        /// Selects link id, item type id and owning tree id for the rows read by
        /// XClassificationTreeItemType.Create.
        /// </summary>
        private static string SqlToGetClassificationTreeItemTypesFromDb(ItemCriteria xTreeCriteria, IInnovatorDatabase database)
        {
            // Please don't format this straight string
            return FormattableString.Invariant
                ($@"
SELECT    id,
          related_id,
          source_id
FROM      {database.QuoteName("xClassificationTree_ItemType")} {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
WHERE     {xTreeCriteria.SqlClause}");
        }
    }
}
