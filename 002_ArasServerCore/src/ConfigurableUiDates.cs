/*
 * Computes one latest modified_on across the configurable UI tables named in
 * GetItemTypeDependencies and keeps it as a single cacheable entry. GetSql builds a UNION ALL of
 * per-table maxima from that same list, so the cache region and the query match. GetInstance packs
 * the single row into Value, and GetMaxModified nests the query without isolation hints under the
 * label 'ConfigurableUI'.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ConfigurableUiDates : ICacheable
    {
        /// <summary>
        /// Used by GetKey and GetItemTypeDependencies, and concatenated into the second column of
        /// the query in GetSql.
        /// </summary>
        private const string TypeCacheConfigurableUiId = "64494CAB13F846A0AD19216DBC3E1980";

        /// <summary>
        /// Contains a list of ConfigurableUiDates.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
                                           {
                                               "GlobalPresentationConfig",
                                               "ITPresentationConfiguration",
                                               "ItemPresentationConfiguration",
                                               "PresentableItems",
                                               "PresentationConfiguration",
                                               "PresentationCommandBarSection",
                                               "CommandBarSection",
                                               "CommandBarSectionItem",
                                               "CommandBarItem",
                                               "CuiDependency",
                                               "CommandBarSectionDependency",
                                               "ItemType",
                                               "Identity",
                                               "Method",
                                               "Core_GlobalLayout"
                                           },
                                           TypeCacheConfigurableUiId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ConfigurableUiDates",
                TypeCacheConfigurableUiId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            // This is an empty string when useSqlHints is false, so no hints reach the query.
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // Core_GlobalLayout is excluded here and re-added below with a filter. The remaining
            // 14 names each become an unfiltered MAX subquery on the quoted table name.
            var tableNames = GetItemTypeDependencies().ItemTypes.ToList().Where(itemTypeName => itemTypeName != "Core_GlobalLayout")
                .Select(name => "SELECT MAX(modified_on) modon FROM " + innovatorDatabase.QuoteName(name) + sqlHintsForCacheQueries).ToList();

            // Only the single Core_GlobalLayout row with this id counts, and the hints are placed
            // before the WHERE clause. This gives 15 subqueries in total.
            tableNames.Add("SELECT MAX(modified_on) modon FROM " + innovatorDatabase.QuoteName("Core_GlobalLayout") + sqlHintsForCacheQueries +
                " WHERE [ID]='DB4652A5C55D4EB38F39E5C0602CEC48'"); // Dependecy by GlobalLayout Root

            // The outer MAX without GROUP BY yields exactly one row. For example, if Method holds
            // the newest modified_on of all 15 tables, maxModon is that Method time. Empty tables
            // give NULL, which MAX ignores.
            string query = @"
SELECT 'ConfigurableUI' column1, '" + TypeCacheConfigurableUiId + @"' column2, MAX(modon) maxModon FROM (
" + string.Join(" UNION ALL\r\n", tableNames) + ") a";

            return query;
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        internal static ConfigurableUiDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ConfigurableUiDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(
                    GetSql(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return Array.Empty<string>();
        }

        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            // The nested query returns one row already, so this only re-labels its maxModon.
            return $"SELECT max(res.maxModon), 'ConfigurableUI' from ({GetSql(innovatorDatabase, false)}) as res";
        }
    }
}
