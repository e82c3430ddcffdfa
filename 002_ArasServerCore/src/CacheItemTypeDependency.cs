/*
 * Registers item type info and item type id info in the Metadata segment, each against the
 * item-type region its own GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheItemTypeDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ItemTypeInfo>(
                    ItemTypeInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ItemTypeIdInfo>(
                    ItemTypeIdInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
