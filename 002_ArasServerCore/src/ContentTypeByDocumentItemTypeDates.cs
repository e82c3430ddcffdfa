/*
 * Lists every ItemType with a change time taken from the cmf_ContentType rows linked to it,
 * falling back to the ItemType's own modified_on, as a cacheable snapshot. GetInstance packs the
 * unordered rows into Value. GetMaxModified nests the same query, built without hints, to get one
 * overall latest time.
 */
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ContentTypeByDocumentItemTypeDates : ICacheable
    {
        /// <summary>
        /// Shared by GetKey and GetItemTypeDependencies, so the key and the region carry one id.
        /// </summary>
        private const string TypeCacheIdentityDatesId = "E76EC697E76248CC8D08FE56C1DB880B";

        /// <summary>
        /// Contains a list of ContentTypeByDocumentItemTypeDates.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "cmf_ContentType", "ItemType" },
                TypeCacheIdentityDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ContentTypeByDocumentItemTypeDates",
                TypeCacheIdentityDatesId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // The derived table ct groups cmf_ContentType by linked_item_type, giving one maximum
            // per ItemType, and the LEFT OUTER JOIN keeps ItemTypes that have no content type.
            // isnull uses the ItemType's MODIFIED_ON only when ct has no matching row. For
            // example, content types modified at T2 and T6 give maxModon T6, whatever the
            // ItemType's own time is.
            return "\r\nSELECT i.name,\r\n       i.id,\r\n       isnull(modon, i.MODIFIED_ON) maxModon\r\n FROM   innovator.ItemType AS i" + sqlHintsForCacheQueries
                + "\r\n       LEFT OUTER JOIN\r\n       (SELECT   linked_item_type AS id,\r\n                 MAX(modified_on) AS modon\r\n        FROM     innovator.cmf_ContentType" + sqlHintsForCacheQueries
                + "\r\n        GROUP BY linked_item_type) AS ct\r\n       ON ct.id = i.id ";
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        internal static ContentTypeByDocumentItemTypeDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ContentTypeByDocumentItemTypeDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { };
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // Collapses the per-ItemType rows into the single latest maxModon, labelled
            // 'ContentTypeByDocumentItemType'.
            return "SELECT max(res.maxModon), 'ContentTypeByDocumentItemType' from ( " + GetSql(innovatorDatabase, false) + " ) as res";
        }
    }
}
