/*
 * Registers three identity-related cacheables, aliases info, members info and identities info, in
 * the Metadata segment. Each is tied to the item-type region its own static
 * GetItemTypeDependencies returns, and each Register call chains onto the registrar the previous
 * call returned.
 */
namespace Aras.Server.Core
{
    internal class CacheIdentityDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<AliasesInfo>(
                    AliasesInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<MembersInfo>(
                    MembersInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<IdentitiesInfo>(
                    IdentitiesInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
