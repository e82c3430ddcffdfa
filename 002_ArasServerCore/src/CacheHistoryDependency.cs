/*
 * Registers the history action info and history template info cacheables in the Metadata segment,
 * each with the item-type region its own GetItemTypeDependencies returns, chained in that order.
 */
namespace Aras.Server.Core
{
    internal class CacheHistoryDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<HistoryActionInfo>(
                    HistoryActionInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<HistoryTemplateInfo>(
                    HistoryTemplateInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
