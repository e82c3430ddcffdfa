/*
 * Builds a cacheable snapshot of every CommandBarSection row with its name, id and modified_on.
 * GetInstance runs the ordered query and packs the rows into Value. GetMaxModified nests the
 * unordered query to get a single latest change time across all sections. GetKey and
 * GetItemTypeDependencies carry the same id constant.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    [Serializable]
    internal class CommandBarSectionDates : ICacheable
    {
        /// <summary>
        /// Shared by GetKey and GetItemTypeDependencies, so the cache key and the dependency region
        /// carry one id.
        /// </summary>
        private const string TypeCacheCommandBarSectionDatesId = "7962E50B66E44BCC9BEDC3ECAE899455";

        /// <summary>
        /// Contains a list of CommandBarSectionDates. The list is ordered by name.
        /// </summary>
        internal List<MetaDataDate> Value
        {
            get;
            set;
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "CommandBarSection" }, TypeCacheCommandBarSectionDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "CommandBarSectionDates",
                TypeCacheCommandBarSectionDatesId
            };
        }

        internal static CommandBarSectionDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new CommandBarSectionDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(
                    GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return Array.Empty<string>();
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // Wraps GetSql as a derived table and reduces it to one row holding the latest
            // maxModon and the label 'CommandBarSection'; the inner query is built without
            // isolation hints.
            return $"SELECT max(res.maxModon), 'CommandBarSection' from ({GetSql(innovatorDatabase, useSqlHints: false)}) as res";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // One row per section with no aggregation; modified_on is renamed maxModon, the column
            // name every date query in these classes produces.
            return "SELECT id, name, modified_on maxModon FROM innovator.CommandBarSection" + sqlHintsForCacheQueries;
        }

        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            // Ordering is added here rather than in GetSql so that GetMaxModified can nest GetSql
            // as a derived table; this ORDER BY gives Value its by-name order.
            return GetSql(innovatorDatabase) + " ORDER BY name";
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            // The query has no placeholders, so no parameters are passed.
            return null;
        }
    }
}
