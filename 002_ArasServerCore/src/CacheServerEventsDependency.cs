/*
 * Registers the server events list, which comes from the metadata info namespace, in the Metadata
 * segment with the region its own GetItemTypeDependencies returns.
 */
using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core
{
    internal class CacheServerEventsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ServerEventsList>(
                    ServerEventsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
