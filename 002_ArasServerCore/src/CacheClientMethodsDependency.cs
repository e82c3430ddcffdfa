/*
 * Registers client method info and the client methods list in the Metadata segment, each tied to
 * the item-type region from its own static GetItemTypeDependencies; the calls chain on the
 * returned registrar.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
    internal class CacheClientMethodsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ClientMethodInfo>(
                    ClientMethodInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ClientMethodsList>(
                    ClientMethodsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
