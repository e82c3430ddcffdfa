/*
 * Registers the ObjectInfo cacheable in the Application segment rather than Metadata, tied to the
 * region its GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheStorageDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ObjectInfo>(
                    ObjectInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Application
                );
        }
    }
}
