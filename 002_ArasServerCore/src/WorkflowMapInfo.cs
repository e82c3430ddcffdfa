/*
 * Loads a Workflow Map's id and name from the WORKFLOW_MAP table into a serializable object kept
 * in a cache. GetInstance runs the query, and GetKey builds the cache key from the same criteria.
 * GetItemTypeDependencies names the Workflow Map item type as a dependency of the entry, and
 * GetGuidsItemDependsOn names the map's own id. GetActivities passes the map's id to the workflow
 * cache.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections;
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// Cached Workflow Map, looked up by id or by name; its activity templates are cached apart.
    /// </summary>
    [Serializable]
    internal class WorkflowMapInfo : Aras.IOME.ICacheable
    {
        /// <summary>
        /// Reads only the current row of the data set, so the caller must check Eof first, as
        /// GetInstance does.
        /// </summary>
        private WorkflowMapInfo(IInnovatorDataSet rs)
        {
            Id = rs.GetValue<string>("id");
            Name = rs.GetValue<string>("name");
        }

        internal string Id { get; }

        internal string Name { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Workflow Map" });
        }

        internal static ArrayList GetKey(CriteriaType criteriaType, string criteriaValue)
        {
            // For a lookup by name of "Review", the key is ["GetWorkflowMapFromCache", "Name",
            // "Review"], so lookups of one map by id and by name get separate keys.
            return new ArrayList(3) { "GetWorkflowMapFromCache", criteriaType.ToString(), criteriaValue };
        }

        /// <summary>
        /// criteriaType is Id or Name; a map that does not exist throws ItemNotFoundException.
        /// </summary>
        internal static WorkflowMapInfo GetInstance(CriteriaType criteriaType, string criteriaValue, IErrorLookup errorLookup, IInnovatorDatabase connection)
        {
            // Any criteria other than Id searches the name column, and the value parameter is then
            // typed as a string rather than an item id.
            string column = criteriaType == CriteriaType.Id ? "[id]" : "[name]";
            // Only the column name and the isolation hint are joined into the SQL text; the value
            // always goes in through @value.
            string innSel = @"
                SELECT [id], [name]
                FROM [WORKFLOW_MAP] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                WHERE " + column + " = @value ";
            var innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@value", criteriaType == CriteriaType.Id ? InnovatorDataType.item_ : InnovatorDataType.string_, criteriaValue);
            var mapDataSet = connection.ExecuteSelectCommand(innSel, innSelParams);
            if (mapDataSet.Eof)
            {
                throw ItemNotFoundException.Create(errorLookup, new FailedItemDetails("Workflow Map", criteriaType, criteriaValue));
            }

            // If more than one map has the same name, only the first row returned is used, and the
            // query has no ORDER BY.
            return new WorkflowMapInfo(mapDataSet);
        }

        internal ActivityTemplateList GetActivities(ICacheWorkflow cacheWorkflow)
        {
            // The activity templates are not stored here; each call asks the workflow cache for
            // them by Id.
            return cacheWorkflow.GetActivityTemplateList(Id);
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new[] { Id };
        }
    }
}
