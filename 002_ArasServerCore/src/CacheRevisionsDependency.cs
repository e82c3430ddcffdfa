/*
 * Registers the revision info cacheable in the Metadata segment with the region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheRevisionsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar.Register<RevisionInfo>(
                    RevisionInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
