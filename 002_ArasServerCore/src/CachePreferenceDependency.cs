/*
 * Registers the SsvcPreferenceInfo cacheable in the Metadata segment with the region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CachePreferenceDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar.Register<SsvcPreferenceInfo>(
                    SsvcPreferenceInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
