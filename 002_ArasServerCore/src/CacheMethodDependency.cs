/*
 * Registers CacheMethodInfo and method id info in the Metadata segment, each with the item-type
 * region from its own GetItemTypeDependencies.
 */
namespace Aras.Server.Core
{
    internal class CacheMethodDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<CacheMethodInfo>(
                    CacheMethodInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<MethodIdInfo>(
                    MethodIdInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
