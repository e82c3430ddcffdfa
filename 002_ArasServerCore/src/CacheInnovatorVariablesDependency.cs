/*
 * Registers the VarInfo cacheable in the Metadata segment, tied to the item-type region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheInnovatorVariablesDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<VarInfo>(
                    VarInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
