/*
 * Caches, for each list, its name, id and the newest modified date among the list row and its
 * Value and Filter Value rows. GetSql unions the three tables' dates keyed by list id, joins back
 * to LIST for the name and groups the result. GetInstance runs the query ordered by name and packs
 * the rows. GetMaxModified wraps the unhinted form to get one overall maximum.
 */
using System.Collections;
using System.Collections.Generic;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class ListDates : Aras.IOME.ICacheable
    {
        private const string TypeCacheListDatesId = "4EC44FE4B4C444444E44CF4D44AC44C4";

        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "List", "Value", "Filter Value" }, TypeCacheListDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "ListDates", TypeCacheListDatesId };
        }

        /// <summary>
        /// The ordering is appended outside GetSql, so the unordered text can be nested as a
        /// subquery in GetMaxModified.
        /// </summary>
        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            return GetSql(innovatorDatabase) + "order by l.NAME ";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            string sqlHints = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty;
            // Value and filter rows are keyed by SOURCE_ID, so they fold into their list's group.
            // For example, a list modified on day 1 with a value modified on day 4 and a filter
            // value on day 3 yields one row with maxModon day 4.
            return "select l.NAME, lst.id, MAX(lst.modon) maxModon from (select [ID] id, [MODIFIED_ON] modon from [LIST] " + sqlHints + "union all select [SOURCE_ID] id, [MODIFIED_ON] modon from [VALUE] " + sqlHints + "union all select [SOURCE_ID] id, [MODIFIED_ON] modon from [FILTER_VALUE] " + sqlHints + ") as lst inner join [LIST] as l " + sqlHints + " on lst.id = l.ID group by lst.id, l.NAME ";
        }

        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        internal static ListDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ListDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[0];
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'List' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }
    }
}
