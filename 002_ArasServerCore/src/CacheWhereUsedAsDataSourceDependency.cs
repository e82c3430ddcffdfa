/*
 * Registers the WhereUsedAsDataSource cacheable in the Metadata segment, tied to the item-type
 * region its own GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheWhereUsedAsDataSourceDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<WhereUsedAsDataSource>(
                    WhereUsedAsDataSource.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
