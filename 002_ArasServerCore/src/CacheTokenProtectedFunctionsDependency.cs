/*
 * Registers the function protection token info cacheable in the Metadata segment with the region
 * its GetItemTypeDependencies returns.
 */
namespace Aras.Server.Core
{
    internal class CacheTokenProtectedFunctionsDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar.Register<FunctionProtectionTokenInfo>(
                    FunctionProtectionTokenInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
