/*
 * Caches, for each relationship type, its name, id and the newest modified date among several
 * sources: the type itself, its related item type, its grid events, the methods those events point
 * to, and its views. GetSql gathers those dates keyed by relationship type id with UNION ALL,
 * joins back for the name and groups the result. GetInstance runs the query ordered by name and
 * packs the rows. GetMaxModified nests the unhinted form to get one overall maximum.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class RelationshipTypeDates : Aras.IOME.ICacheable
    {
        private const string TypeCacheRelationshipTypeId = "76381576909211E296CE0B586188709B";

        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // Names the same five item types whose tables GetSql reads dates from.
            return new CacheItemTypeRegion(new string[] { "RelationshipType", "ItemType", "Relationship Grid Event", "Method", "Relationship View" }, TypeCacheRelationshipTypeId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "RelationshipTypeDates", TypeCacheRelationshipTypeId };
        }

        internal static RelationshipTypeDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new RelationshipTypeDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            string sqlHints = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty;
            // Each union branch maps a dependent row's date to a relationship type id. Item types
            // match through the type's RELATED_ID, events and views through their SOURCE_ID, and
            // methods through the event's RELATED_ID. For example, a type modified on day 1 whose
            // related item type changed on day 6 yields maxModon day 6. The first branch reads the
            // type's own row, so a type with no events or views still gets a row.
            return "select t.NAME, batch.id, max(batch.modon) maxModon from (select [id] id, [MODIFIED_ON] modon from innovator.[RELATIONSHIPTYPE] " + sqlHints + "union all select reltype.[id] id, itype.[MODIFIED_ON] modon from innovator.[ITEMTYPE] itype " + sqlHints + "INNER JOIN innovator.[RELATIONSHIPTYPE] reltype " + sqlHints + " on itype.ID = reltype.RELATED_ID union all select reltype.[ID] id, rgevent.MODIFIED_ON modon from innovator.[RELATIONSHIPTYPE] reltype " + sqlHints + "INNER JOIN innovator.[RELATIONSHIP_GRID_EVENT] rgevent " + sqlHints + " ON rgevent.[SOURCE_ID]  = reltype.[ID] union all select reltype.[ID] id, rgmethod.MODIFIED_ON modon from [RELATIONSHIPTYPE] reltype " + sqlHints + "INNER JOIN [RELATIONSHIP_GRID_EVENT] rgevent " + sqlHints + " ON rgevent.[SOURCE_ID]  = reltype.[ID] INNER JOIN [METHOD] rgmethod " + sqlHints + " ON rgmethod.[ID] = rgevent.[RELATED_ID] union all select reltype.[ID] id, rview.MODIFIED_ON modon from [RELATIONSHIPTYPE] reltype " + sqlHints + "INNER JOIN [RELATIONSHIP_VIEW] rview " + sqlHints + " ON rview.[SOURCE_ID] = reltype.[ID] ) as batch inner join innovator.[RELATIONSHIPTYPE] t " + sqlHints + " on batch.id = t.id group by batch.id, t.NAME ";
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[0];
        }

        /// <summary>
        /// Passing false drops the hints before the select is nested. The outer MAX then gives the
        /// newest date over all relationship types.
        /// </summary>
        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'RelationshipType' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        /// <summary>
        /// The ordering is appended outside GetSql, so the unordered text can serve as
        /// GetMaxModified's subquery.
        /// </summary>
        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            return GetSql(innovatorDatabase) + " order by t.NAME ";
        }

        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }
    }
}
