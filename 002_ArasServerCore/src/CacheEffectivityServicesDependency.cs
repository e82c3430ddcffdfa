/*
 * Registers the effectivity services scope info cacheable in the Metadata segment against the
 * item-type region its own GetItemTypeDependencies supplies.
 */
namespace Aras.Server.Core
{
    internal class CacheEffectivityServicesDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<EffectivityServicesScopeInfo>(
                    EffectivityServicesScopeInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
