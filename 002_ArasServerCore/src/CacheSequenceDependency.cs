/*
 * Registers the sequence info cacheable in the Metadata segment, tied to the region its
 * GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheSequenceDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<SequenceInfo>(
                    SequenceInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
