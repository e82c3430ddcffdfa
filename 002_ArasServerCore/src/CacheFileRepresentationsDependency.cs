/*
 * Registers the file representation type info cacheable in the Metadata segment with the item-type
 * region from its own GetItemTypeDependencies.
 */
namespace Aras.Server.Core
{
    internal class CacheFileRepresentationsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<FileRepresentationTypeInfo>(
                    FileRepresentationTypeInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
