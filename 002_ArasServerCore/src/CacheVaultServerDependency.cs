/*
 * Registers the vault info cacheable in the Metadata segment, tied to the item-type region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheVaultServerDependency: ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<VaultInfo>(
                    VaultInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
