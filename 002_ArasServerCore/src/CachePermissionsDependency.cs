/*
 * Registers five access-related cacheables in the Metadata segment: the permissions list, the
 * environment attribute list, MacControlledItemTypeIds, the item attribute list and permission
 * info. Each is paired with the item-type region its own static GetItemTypeDependencies returns,
 * and each Register call chains onto the registrar returned by the one before.
 */
namespace Aras.Server.Core
{
    internal class CachePermissionsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<PermissionsList>(
                    PermissionsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<EnvironmentAttributeList>(
                    EnvironmentAttributeList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<MacControlledItemTypeIds>(
                    MacControlledItemTypeIds.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ItemAttributeList>(
                    ItemAttributeList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<PermissionInfo>(
                    PermissionInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
