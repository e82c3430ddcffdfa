/*
 * Loads the activity templates linked to one workflow map through its Workflow Map Activity rows
 * and keeps them as a cacheable list. GetKey builds the cache key, GetItemTypeDependencies names
 * the three item types the query reads, and GetGuidsItemDependsOn gives ItemCache the template ids
 * to watch.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// Cached Activity Templates of one Workflow Map, in no particular order.
    /// </summary>
    [Serializable]
    internal class ActivityTemplateList : Aras.IOME.ICacheable
    {
        private readonly List<ActivityTemplateInfo> _activities;

        private ActivityTemplateList(List<ActivityTemplateInfo> activities)
        {
            _activities = activities;
        }

        internal int Count => _activities.Count;

        internal ActivityTemplateInfo this[int index] => _activities[index];

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Workflow Map", "Workflow Map Activity", "Activity Template" });
        }

        internal static ArrayList GetKey(string workflowMapId)
        {
            // The literal first part keeps this key apart from other cached kinds. Because the map
            // id is a string part, ItemCache also drops the entry when that id is removed.
            return new ArrayList(3) { "GetActivityTemplateListFromCache", workflowMapId };
        }

        internal static ActivityTemplateList GetInstance(string workflowMapId, IInnovatorDatabase connection)
        {
            // A template belongs to the map when a relationship row has the map as source_id and
            // the template as related_id.
            string innSel = @"
                SELECT [at].[id], [at].[name], [at].[is_start], [at].[is_end]
                FROM [ACTIVITY_TEMPLATE] [at] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                INNER JOIN [WORKFLOW_MAP_ACTIVITY] [wma] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                ON [wma].[related_id] = [at].[id]
                WHERE [wma].[source_id] = @id ";
            var innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@id", InnovatorDataType.item_, workflowMapId);
            var rows = connection.ExecuteSelectCommand(innSel, innSelParams);
            var activities = new List<ActivityTemplateInfo>();
            // A map with no activities yields an empty list with Count 0, which is still cached.
            while (!rows.Eof)
            {
                activities.Add(new ActivityTemplateInfo(rows));
                rows.MoveNext();
            }

            return new ActivityTemplateList(activities);
        }

        public string[] GetGuidsItemDependsOn()
        {
            // Only template ids are returned; the map id reaches the cache through the key.
            return _activities.Select(activity => activity.Id).ToArray();
        }
    }
}
