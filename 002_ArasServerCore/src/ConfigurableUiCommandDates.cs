/*
 * Tracks one latest change time across the Command, CommandAlias, PresentationCommand and Method
 * tables as a single cacheable entry. GetSql turns the names from GetItemTypeDependencies into one
 * MAX(modified_on) subquery each, so the dependency list and the query stay in step. GetInstance
 * packs the single resulting row into Value. GetMaxModified nests the same query, built without
 * hints, under the label 'ConfigurableUICommands'.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ConfigurableUiCommandDates : ICacheable
    {
        /// <summary>
        /// Used by GetKey and GetItemTypeDependencies; the same value also appears as a literal in
        /// the query built by GetSql.
        /// </summary>
        private const string TypeCacheConfigurableUiCommandId = "1CB0BC9B0A7543E3B5DFFB318EFD06A5";

        /// <summary>
        /// Contains a list of ConfigurableUiCommandDates.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
                                           {
                                               "Command",
                                               "CommandAlias",
                                               "PresentationCommand",
                                               "Method"
                                           },
                                           TypeCacheConfigurableUiCommandId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ConfigurableUiCommandDates",
                TypeCacheConfigurableUiCommandId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            // Each item type name is placed into FROM as it stands, without QuoteName, followed by
            // the isolation hints when useSqlHints is true; the four names give four subqueries.
            string[] tableNames = GetItemTypeDependencies().ItemTypes.ToList().Select(name =>
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "SELECT MAX(modified_on) modon FROM {0}{1}",
                name,
                useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty)).ToArray();

            // An aggregate with no GROUP BY returns exactly one row, so the outer MAX picks the
            // latest of the per-table maxima. For example, table maxima of T1, T4, T2 and T3 give
            // maxModon T4. A table with no rows yields NULL, which MAX ignores.
            string query = @"
SELECT 'ConfigurableUICommands' column1, '1CB0BC9B0A7543E3B5DFFB318EFD06A5' column2, MAX(modon) maxModon FROM (
" + string.Join(" UNION ALL\r\n", tableNames) + ") a";

            return query;
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        internal static ConfigurableUiCommandDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ConfigurableUiCommandDates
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
            // The inner query already yields one row, so the outer max only carries its maxModon
            // forward with a label.
            return $"SELECT max(res.maxModon), 'ConfigurableUICommands' from ({GetSql(innovatorDatabase, false)}) as res";
        }
    }
}
