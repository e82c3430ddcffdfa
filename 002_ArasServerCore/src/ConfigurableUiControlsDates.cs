/*
 * Computes one latest modified_on across a set of configurable UI tables and holds it as a single
 * cacheable entry. GetItemTypeDependencies supplies both the cache region and the table list, and
 * GetSql turns that list into a UNION ALL of per-table maxima. GetInstance runs that query and
 * packs the one resulting row into Value. GetMaxModified nests the same query, built without
 * isolation hints, under the label 'ConfigurableUIControls'.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class ConfigurableUiControlsDates : ICacheable
    {
        /// <summary>
        /// Used by GetKey and GetItemTypeDependencies; the same value is written as a literal into
        /// the second column of the query built by GetSql.
        /// </summary>
        private const string TypeCacheConfigurableUiControlsId = "8FF238D85E7948228738B963141521AB";

        /// <summary>
        /// Contains a list of ConfigurableUiControlsDates.
        /// </summary>
        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // Every name here becomes a MAX subquery in GetSql, so adding or removing a name
            // changes both the region and the query.
            return new CacheItemTypeRegion(new[]
                                           {
                                               "GlobalPresentationConfig",
                                               "ITPresentationConfiguration",
                                               "ItemPresentationConfiguration",
                                               "PresentableItems",
                                               "PresentationConfiguration",
                                               "cui_PresentConfigWinSection",
                                               "cui_WindowSection",
                                               "cui_WindowSectionControl",
                                               "cui_Control",
                                               "cui_Rule",
                                               "cui_ControlRule",
                                               "ItemType",
                                               "RelationshipType",
                                               "PresentationCommandBarSection",
                                               "CommandBarSection",
                                               "CommandBarSectionItem",
                                               "CommandBarItem",
                                               "CuiDependency",
                                               "Identity",
                                               "Core_GlobalLayout",
                                               "cui_ControlEventHandler",
                                               "Method"
                                           },
                                           TypeCacheConfigurableUiControlsId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ConfigurableUiControlsDates",
                TypeCacheConfigurableUiControlsId
            };
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            // This is an empty string when useSqlHints is false, so the concatenations below then
            // add nothing.
            var sqlHintsForCacheQueries = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries() : string.Empty;

            // Core_GlobalLayout is filtered out here because it needs a WHERE clause and is added
            // back below. The other 21 names each become an unfiltered MAX subquery, with the
            // table name passed through QuoteName.
            var tableNames = GetItemTypeDependencies().ItemTypes.ToList().Where(itemTypeName => itemTypeName != "Core_GlobalLayout")
                .Select(name => "SELECT MAX(modified_on) modon FROM " + innovatorDatabase.QuoteName(name) + sqlHintsForCacheQueries).ToList();

            // The hints go between the table name and WHERE. Only the single Core_GlobalLayout row
            // with this id contributes its modified_on, so changes to other layout rows do not
            // move the result. This brings the total to 22 subqueries.
            tableNames.Add("SELECT MAX(modified_on) modon FROM " + innovatorDatabase.QuoteName("Core_GlobalLayout") + sqlHintsForCacheQueries +
                " WHERE [ID]='DB4652A5C55D4EB38F39E5C0602CEC48'"); // Dependecy by GlobalLayout Root

            // With no GROUP BY, the outer aggregate always returns one row. Its maxModon is the
            // latest of the 22 per-table maxima; tables with no rows give NULL, which MAX skips.
            string query = @"
SELECT 'ConfigurableUIControls' column1, '8FF238D85E7948228738B963141521AB' column2, MAX(modon) maxModon FROM (
" + string.Join(" UNION ALL\r\n", tableNames) + ") a";

            return query;
        }

        internal static InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }

        internal static ConfigurableUiControlsDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ConfigurableUiControlsDates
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
            return $"SELECT max(res.maxModon), 'ConfigurableUIControls' from ({GetSql(innovatorDatabase, false)}) as res";
        }
    }
}
