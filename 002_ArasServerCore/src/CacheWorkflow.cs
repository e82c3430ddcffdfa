/*
 * Cached lookups of workflow metadata: a workflow map by name or id, a map's activity templates,
 * and an ItemType's default workflow. Each is stored under its own key and loaded from the
 * database on a miss, and the attributes declare their Metadata-segment dependencies.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(WorkflowMapInfo), nameof(WorkflowMapInfo.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(ActivityTemplateList), nameof(ActivityTemplateList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(DefaultWorkflowInfo), nameof(DefaultWorkflowInfo.GetItemTypeDependencies))]
    internal class CacheWorkflow : ICacheWorkflow
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        public CacheWorkflow(ICache cache, IDatabase database, IErrorLookup errorLookup)
        {
            _cache = cache;
            _database = database;
            _errorLookup = errorLookup;
        }

        public WorkflowMapInfo GetWorkflowMapInfo(CriteriaType criteriaType, string criteriaValue)
        {
            // Only Name and Id are accepted; any other CriteriaType throws before the cache is
            // touched.
            if (criteriaType != CriteriaType.Name && criteriaType != CriteriaType.Id)
            {
                throw new ArgumentOutOfRangeException(nameof(criteriaType));
            }
            // The key includes the criteria type, so the same map looked up by name and by id is
            // stored as two entries.
            WorkflowMapInfo rMapInfo = _cache.CacheDriver(
                WorkflowMapInfo.GetKey(criteriaType, criteriaValue),
                list => WorkflowMapInfo.GetInstance(criteriaType, criteriaValue, _errorLookup, _database.InnDatabase));
            return rMapInfo;
        }

        public ActivityTemplateList GetActivityTemplateList(string workflowMapId)
        {
            // One cache entry per workflow map id.
            ActivityTemplateList rMapInfo = _cache.CacheDriver(
                ActivityTemplateList.GetKey(workflowMapId),
                list => ActivityTemplateList.GetInstance(workflowMapId, _database.InnDatabase));
            return rMapInfo;
        }

        /// <summary>
        /// A null or empty id returns null; otherwise the result is the Value of the cached
        /// DefaultWorkflowInfo for that id.
        /// </summary>
        public string GetDefaultWorkflow(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            return _cache
                .CacheDriver<DefaultWorkflowInfo>(DefaultWorkflowInfo.GetKey(id), list => DefaultWorkflowInfo.GetInstance(id, _database.InnDatabase))
                .Value;
        }

    }
}
