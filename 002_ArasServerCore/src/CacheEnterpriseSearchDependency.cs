/*
 * Registers the indexed configuration list and the crawler info list, both from the enterprise
 * search namespace, in the Metadata segment; each uses the item-type region its own static
 * GetItemTypeDependencies returns.
 */
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core
{
    internal class CacheEnterpriseSearchDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<IndexedConfigurationList>(
                    IndexedConfigurationList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<CrawlerInfoList>(
                    CrawlerInfoList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
