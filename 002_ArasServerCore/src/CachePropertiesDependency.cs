/*
 * Registers the properties list cacheable in the Metadata segment, tied to the item-type region
 * its own GetItemTypeDependencies returns.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
    internal class CachePropertiesDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<PropertiesList>(
                    PropertiesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
