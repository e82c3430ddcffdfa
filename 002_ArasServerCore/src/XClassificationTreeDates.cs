/*
 * Caches, for each classification tree, its name, id and the newest modified date among several
 * sources: the tree, its item type links, its classes, the classes' property links and the linked
 * property definitions. GetInstance runs the hinted query without ordering and packs the rows.
 * GetMaxModified nests the unhinted query for one overall maximum, paired with a fixed label. The
 * dependency region lists the same five item types the query reads, plus a fixed region id that
 * also appears in the cache key.
 */
using System.Collections;
using System.Collections.Generic;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class XClassificationTreeDates : Aras.IOME.ICacheable
    {
        private const string TypeCacheXClassificationTreeId = "8626C9253E564BDB92C54891E36BC014";

        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "xClassificationTree", "xClassificationTree_ItemType", "xClass", "xClass_xPropertyDefinition", "xPropertyDefinition" }, TypeCacheXClassificationTreeId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "xClassificationTreeDates", TypeCacheXClassificationTreeId };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            string sqlHints = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty;
            // Every branch reports a tree id. Item type links and classes use their source_id,
            // while property links and definitions join up through xClass to its source_id. For
            // example, a property definition edited on day 7 in a tree last changed on day 2 makes
            // that tree's maxModon day 7.
            return "SELECT xTree.Name,        batch.id,        MAX(batch.modon) maxModon FROM   (SELECT [id]          id,                [MODIFIED_ON] modon         FROM   [xClassificationTree] " + sqlHints + "        UNION ALL         SELECT [source_id]   id,                [modified_on] modon         FROM   [xClassificationTree_ItemType] " + sqlHints + "        UNION ALL         SELECT [source_id]   id,                [modified_on] modon         FROM   [xClass] " + sqlHints + "        UNION ALL         SELECT xClass.[source_id]   id,                xClass_xPropDef.[modified_on] modon         FROM   [xClass] xClass" + sqlHints + "               INNER JOIN [xClass_xPropertyDefinition] xClass_xPropDef" + sqlHints + "                 ON xClass_xPropDef.[SOURCE_ID] = xClass.[ID]        UNION ALL         SELECT xClass.[source_id]   id,                xPropDef.[modified_on] modon         FROM   [xClass] xClass" + sqlHints + "               INNER JOIN [xClass_xPropertyDefinition] xClass_xPropDef" + sqlHints + "                 ON xClass_xPropDef.[SOURCE_ID] = xClass.[ID]               INNER JOIN [xPropertyDefinition] xPropDef" + sqlHints + "                 ON xPropDef.[ID] = xClass_xPropDef.[RELATED_ID]) AS batch        INNER JOIN [xClassificationTree] xTree " + sqlHints + "         ON batch.id = xTree.ID GROUP  BY batch.id,           xTree.NAME ";
        }

        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        /// <summary>
        /// No ORDER BY is added here, so the packed rows come in whatever order the database
        /// returns them.
        /// </summary>
        internal static XClassificationTreeDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new XClassificationTreeDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSql(iInnovatorDatabase), GetParams()))
            };
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'GetAllXClassificationTreesMetadata' From ( " + GetSql(innovatorDatabase, false) + " ) as res";
        }

        /// <summary>
        /// Returns no ids, so the entry is tied only to its item-type region.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            return new string[0];
        }
    }
}
