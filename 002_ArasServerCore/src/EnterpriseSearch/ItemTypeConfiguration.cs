/*
 * One indexed item type inside a configuration. It keeps its ids, its type, a reference back to
 * the configuration, and a discovery path parsed at construction against the configuration's root
 * type, so RootType must already be set. IsRoot comes from the parsed path.
 */
namespace Aras.Server.Core.EnterpriseSearch
{
	internal class ItemTypeConfiguration
	{
		public string Id { get; }
		public string RelationshipId { get; }
		public ParsedDiscoveryPath DiscoveryPath { get; }
		public ItemTypeInfo IndexedType { get; }
		public IndexedConfiguration IndexedConfiguration { get; }

		public bool IsRoot => DiscoveryPath.IsRoot;

		internal ItemTypeConfiguration(IndexedConfiguration indexedConfiguration, string id, string relationshipId, ItemTypeInfo indexedType, string discoveryPath, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
		{
			Id = id;
			RelationshipId = relationshipId;
			IndexedConfiguration = indexedConfiguration;
			IndexedType = indexedType;

			DiscoveryPath = new ParsedDiscoveryPath(indexedConfiguration.RootType, indexedType, discoveryPath, cacheItemType, cacheProperties);
		}
	}
}
