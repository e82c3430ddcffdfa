/*
 * Registers content type info and the content type list in the Metadata segment, each with the
 * item-type region that its own GetItemTypeDependencies returns; the calls chain on the returned
 * registrar.
 */
using Aras.IOME;

namespace Aras.Server.Core
{
    internal class BaseCacheDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<ContentTypeInfo>(
                    ContentTypeInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ContentTypeList>(
                    ContentTypeList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
