/*
 * Registers the system event handlers list in the Metadata segment, tied to the item-type region
 * its GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheSystemEventDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<SystemEventHandlersList>(
                    SystemEventHandlersList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
