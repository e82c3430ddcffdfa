/*
 * Registers six cacheables in the Metadata segment: XPropertyDefinitionCache,
 * XClassificationTreeCache, XClassCache, ExplicitAllowedXPropertiesList,
 * XItemTypeAllowedPropertyList and XClassificationTreeItemTypeRelationshipsList. Each is paired
 * with the item-type region its own static GetItemTypeDependencies returns, so a change to a
 * type's dependency list belongs in that type, not here. The Register calls chain, each on the
 * registrar the previous one returned.
 */
namespace Aras.Server.Core
{
    internal class CacheXPropertiesDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<XPropertyDefinitionCache>(
                    XPropertyDefinitionCache.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<XClassificationTreeCache>(
                    XClassificationTreeCache.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<XClassCache>(
                    XClassCache.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ExplicitAllowedXPropertiesList>(
                    ExplicitAllowedXPropertiesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<XItemTypeAllowedPropertyList>(
                    XItemTypeAllowedPropertyList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<XClassificationTreeItemTypeRelationshipsList>(
                    XClassificationTreeItemTypeRelationshipsList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
