/*
 * Registers relationship types info and relationship type info in the Metadata segment, each with
 * the item-type region from its own GetItemTypeDependencies, chained in that order.
 */
namespace Aras.Server.Core
{
    internal class CacheRelationshipTypeDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<RelationshipTypesInfo>(
                    RelationshipTypesInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<RelationshipTypeInfo>(
                    RelationshipTypeInfo.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
