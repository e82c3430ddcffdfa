/*
 * Registers the lookup message info cacheable in the Metadata segment, tied to the item-type
 * region its own GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheErrorLookupDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<LookupMessageInfo>(
                    LookupMessageInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
