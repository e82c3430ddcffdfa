/*
 * Computes, for each Form, the latest modified_on across the form and the items it is built from,
 * and caches the list ordered by form name. GetSql gathers (form id, modified_on) pairs from
 * several related tables with UNION ALL and groups them per form. GetParams binds the data-type
 * names that the query's list filter compares against, so the two must be used together.
 * GetInstance runs the ordered query, and GetMaxModified nests the unordered one, without hints,
 * to get one overall time.
 */
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class FormDates : ICacheable
    {
        /// <summary>
        /// Shared by GetKey and GetItemTypeDependencies, so the key and the region carry one id.
        /// </summary>
        private const string TypeCacheFormId = "2EC22FE2B2C222222E22CF2D22AC22C2";

        /// <summary>
        /// Contains a list of FormDates. The list is ordered by Form name.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "Form", "Form Event", "Method", "Body", "Field",
                "Field Event", "Property", "List"
            }, TypeCacheFormId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "FormDates",
                TypeCacheFormId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // Each branch maps its timestamp back to a form id. FORM_EVENT and BODY rows map by
            // source_id. Fields and field events map through their body, and methods through the
            // event's related_id. Lists map through the field's property, but only when DATA_TYPE
            // matches one of the four bound values. The LEFT JOINs to METHOD give NULL modon where
            // no method exists, and MAX ignores NULL. The final join to FORM adds the name. For
            // example, a form saved at T1 whose field event method changed at T5 gets maxModon T5.
            return "SELECT f.Name,        frm.id,        MAX(frm.modon) maxModon FROM   (SELECT [id]          id,                [MODIFIED_ON] modon         FROM   [FORM] " + sqlHintsForCacheQueries
                + "        UNION ALL         SELECT [source_id]   id,                [modified_on] modon         FROM   [FORM_EVENT] " + sqlHintsForCacheQueries
                + "        UNION ALL         SELECT frme.[source_id] id,                m.[modified_on]  modon         FROM   [FORM_EVENT] frme " + sqlHintsForCacheQueries
                + "               LEFT JOIN [METHOD] AS m " + sqlHintsForCacheQueries
                + "                 ON m.ID = frme.RELATED_ID         UNION ALL         SELECT [source_id]   id,                [modified_on] modon         FROM   [BODY] " + sqlHintsForCacheQueries
                + "        UNION ALL         SELECT body.[source_id]    id,                field.[MODIFIED_ON] modon         FROM   [BODY] AS body " + sqlHintsForCacheQueries
                + "               INNER JOIN [FIELD] AS field " + sqlHintsForCacheQueries
                + "                 ON body.ID = field.SOURCE_ID         UNION ALL         SELECT body.[source_id] id,                fe.[MODIFIED_ON] modon         FROM   [BODY] AS body " + sqlHintsForCacheQueries
                + "               INNER JOIN [FIELD] AS field " + sqlHintsForCacheQueries
                + "                 ON body.ID = field.SOURCE_ID                INNER JOIN [FIELD_EVENT] AS fe " + sqlHintsForCacheQueries
                + "                 ON field.ID = fe.SOURCE_ID         UNION ALL         SELECT body.[source_id] id,                m.[MODIFIED_ON]  modon         FROM   [BODY] AS body " + sqlHintsForCacheQueries
                + "               LEFT JOIN [FIELD] AS field " + sqlHintsForCacheQueries
                + "                 ON body.ID = field.SOURCE_ID                INNER JOIN [FIELD_EVENT] AS fe " + sqlHintsForCacheQueries
                + "                 ON field.ID = fe.SOURCE_ID                LEFT JOIN [METHOD] AS m " + sqlHintsForCacheQueries
                + "                 ON m.ID = fe.RELATED_ID         UNION ALL         SELECT body.[source_id]  id,                lst.[MODIFIED_ON] modon         FROM   [BODY] AS body " + sqlHintsForCacheQueries
                + "               INNER JOIN [FIELD] AS field " + sqlHintsForCacheQueries
                + "                 ON body.ID = field.SOURCE_ID                INNER JOIN [PROPERTY] AS pt " + sqlHintsForCacheQueries
                + "                 ON field.PROPERTYTYPE_ID = pt.ID                INNER JOIN [LIST] lst " + sqlHintsForCacheQueries
                + "                 ON lst.ID = pt.DATA_SOURCE         WHERE  pt.DATA_TYPE = @list or pt.DATA_TYPE = @color_list or pt.DATA_TYPE = @filter_list or pt.DATA_TYPE = @mv_list ) AS frm        INNER JOIN [FORM] f " + sqlHintsForCacheQueries
                + "         ON frm.id = f.ID GROUP  BY frm.id,           f.NAME ";
        }

        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            // GetSql ends with a space, so the ORDER BY joins cleanly. The ordering is kept out of
            // GetSql so that GetMaxModified can nest GetSql as a derived table.
            return GetSql(innovatorDatabase) +
                "ORDER  BY f.NAME ";
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            // These supply the four DATA_TYPE values that the list branch of GetSql compares
            // against, and their names match the @ placeholders in that query.
            return new InnovatorDBCommandParameterCollection
            {
                {"@list", InnovatorDataType.string_, "list"},
                {"@color_list", InnovatorDataType.string_, "color list"},
                {"@filter_list", InnovatorDataType.string_, "filter list"},
                {"@mv_list", InnovatorDataType.string_, "mv_list"},
            };
        }

        internal static FormDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new FormDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // The nested GetSql still contains @list, @color_list, @filter_list and @mv_list, so
            // this query needs the values from GetParams when it is executed.
            return "SELECT max(res.maxModon), 'Form' From ( " + GetSql(innovatorDatabase, false) + " ) as res";
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { };
        }
    }
}
