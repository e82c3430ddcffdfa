/*
 * Registers the CacheableScopeContainer in the Application segment, tied to the item-type region
 * its own GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core.Configurator
{
    internal class ConfiguratorModuleDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar.Register<CacheableScopeContainer>(
                    CacheableScopeContainer.GetItemTypeDependencies(),
                    CacheSegmentType.Application
                );
        }
    }
}
