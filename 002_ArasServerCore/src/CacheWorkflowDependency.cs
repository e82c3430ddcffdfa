/*
 * Registers three workflow cacheables in the Metadata segment: workflow map info, the activity
 * template list and default workflow info. Each uses the item-type region its own static
 * GetItemTypeDependencies returns, and they are chained in that order.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
    internal class CacheWorkflowDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<WorkflowMapInfo>(
                    WorkflowMapInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ActivityTemplateList>(
                    ActivityTemplateList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<DefaultWorkflowInfo>(
                    DefaultWorkflowInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
