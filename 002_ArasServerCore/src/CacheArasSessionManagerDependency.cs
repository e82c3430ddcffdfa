/*
 * Registers the active user info and the active user list in the Application segment rather than
 * Metadata, each against the item-type region its own GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheArasSessionManagerDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ActiveUserInfo>(
                    ActiveUserInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Application
                )
                .Register<ActiveUserList>(
                    ActiveUserList.GetItemTypeDependencies(),
                    CacheSegmentType.Application
                );
        }
    }
}
