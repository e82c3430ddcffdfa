/*
 * Registers five lifecycle cacheables in the Metadata segment: the state, map and transition
 * lists, plus life cycle map info and life cycle state info. Each entry uses the item-type region
 * that its own static GetItemTypeDependencies returns, and the Register calls chain, so the
 * registrar returned by one call takes the next entry.
 */
namespace Aras.Server.Core
{
    internal class CacheLifecycleDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<LCStatesList>(
                    LCStatesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LifeCycleMapInfo>(
                    LifeCycleMapInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LCMapsList>(
                    LCMapsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LifeCycleStateInfo>(
                    LifeCycleStateInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LCTransitionsList>(
                    LCTransitionsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
