/*
 * Registers the file types info cacheable in the Metadata segment with the region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheFileTypeDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar.Register<FileTypesInfo>(
                    FileTypesInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
