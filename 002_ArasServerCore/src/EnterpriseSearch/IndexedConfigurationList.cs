/*
 * Loads every ES indexed configuration from the database into a list that the cache can hold. The
 * private constructor, reached through GetInstance, reads each configuration row. For each row it
 * reads that configuration's indexed types, joined through the configuration-type relationship,
 * then each type's indexed properties, then the configuration's indexed files. From these rows it
 * builds the configuration, item type and file objects. The id of every row read is collected for
 * GetGuidsItemDependsOn, which ties the cached list to those items. Construction also sets static
 * table names and type ids that the query helpers and other code read afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.IOME;

namespace Aras.Server.Core.EnterpriseSearch
{
	internal class IndexedConfigurationList : List<IndexedConfiguration>, ICacheable
	{
		#region Constants

		/// <summary>
		/// Column aliases that keep the relationship id and the indexed type id apart in the joined
		/// query, because both source columns are named id.
		/// </summary>
		private const string PropertyIid = "iId";
		private const string PropertyRid = "rId";

		#endregion

		#region Fields
		
		/// <summary>
		/// Static, so every construction overwrites these for all code that reads them.
		/// </summary>
		internal static string ItemTypeIdUser;
		internal static string ItemTypeIdIdentity;

		/// <summary>
		/// Ids of every configuration, relationship, indexed type, property and file row read
		/// during construction, returned as the cache dependencies.
		/// </summary>
		private readonly string[] _idsToUpdate;

		/// <summary>
		/// Static table names set by the constructor before any query helper runs; the helpers
		/// build their SQL from them.
		/// </summary>
		private static string _tableNameIndexedConfiguration;
		private static string _tableNameIndexedType;
		private static string _tableNameIndexedConfigurationType;
		private static string _tableNameIndexedFile;
		private static string _tableNameIndexedProperty;

		#endregion

		#region ICacheable implementation

		/// <summary>
		/// Fixed id shared by the cache region and the cache key, so both refer to the same cache
		/// entry.
		/// </summary>
		private const string IndexedConfigurationCacheId = "6B7FE79A5BDF489CA2F77890CA905542";

		public string[] GetGuidsItemDependsOn()
		{
			return _idsToUpdate;
		}

		/// <summary>
		/// Lists the five ES item types whose cache region this list belongs to, under the fixed
		/// cache id.
		/// </summary>
		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new[]
				{
					EsConstants.ItemTypeIndexedConfiguration,
					EsConstants.ItemTypeIndexedConfigurationType,
					EsConstants.ItemTypeIndexedType,
					EsConstants.ItemTypeIndexedFile,
					EsConstants.ItemTypeIndexedProperty
				},
				IndexedConfigurationCacheId);
		}

		/// <summary>
		/// The cache key pairs the indexed configuration item type name with the fixed cache id.
		/// </summary>
		internal static ArrayList GetKey()
		{
			return new ArrayList { EsConstants.ItemTypeIndexedConfiguration, IndexedConfigurationCacheId };
		}

		#endregion

		#region Constructor

		public static IndexedConfigurationList GetInstance(IInnovatorDatabase connection, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
		{
			return new IndexedConfigurationList(connection, cacheItemType, cacheProperties);
		}

		private IndexedConfigurationList(IInnovatorDatabase connection, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
		{
			var dependentIds = new List<string>();

			ItemTypeIdUser = cacheItemType.GetItemType(CriteriaType.Name, "User").Id;
			ItemTypeIdIdentity = cacheItemType.GetItemType(CriteriaType.Name, "Identity").Id;

			_tableNameIndexedConfiguration = connection.GetTableName(EsConstants.ItemTypeIndexedConfiguration);
			_tableNameIndexedType = connection.GetTableName(EsConstants.ItemTypeIndexedType);
			_tableNameIndexedConfigurationType = connection.GetTableName(EsConstants.ItemTypeIndexedConfigurationType);
			_tableNameIndexedProperty = connection.GetTableName(EsConstants.ItemTypeIndexedProperty);
			_tableNameIndexedFile = connection.GetTableName(EsConstants.ItemTypeIndexedFile);
			// Must run before the FileConfiguration objects below are created, since they take the
			// File item type from that static field.
			FileConfiguration.InitializeFileItemType(cacheItemType);

			// Each configuration row opens its own queries for types and files, and each type
			// opens one for properties. Configurations with many types cost one extra query per
			// type.
			var indexedConfigurations = getIndexedConfigurations(connection);
			while (!indexedConfigurations.Eof)
			{
				var id = (string)indexedConfigurations[EsConstants.PropertyId];
				var rootType = (string)indexedConfigurations[EsConstants.PropertyRootType];
				var name = (string)indexedConfigurations[EsConstants.PropertyName];

				// The root_type column holds an item type id, so the lookup uses CriteriaType.Id.
				var indexedConfiguration = new IndexedConfiguration(id, name, cacheItemType.GetItemType(CriteriaType.Id, rootType));
				// The configuration is added before its entries are built, and each entry keeps a
				// reference back to it.
				Add(indexedConfiguration);

				var indexedTypes = getIndexedTypes(connection, id);
				while (!indexedTypes.Eof)
				{
					var relationshipId = (string)indexedTypes[PropertyRid];
					var indexedTypeId = (string)indexedTypes[PropertyIid];
					var discoveryPath = (string)indexedTypes[EsConstants.PropertyDiscoveryPath];
					var indexedType = (string)indexedTypes[EsConstants.PropertyIndexedType];

					var indexedItemTypeInfo = cacheItemType.GetItemType(CriteriaType.Id, indexedType);

					// The constructor parses the discovery path against the configuration's root
					// type, which is already set at this point.
					var indexedItemType = new ItemTypeConfiguration(indexedConfiguration, indexedTypeId, relationshipId, indexedItemTypeInfo, discoveryPath, cacheItemType, cacheProperties);
					indexedConfiguration.IndexedItemTypes.Add(indexedItemType);

					// Only the id of each property row is read here, to record it as a cache
					// dependency.
					var indexedProperties = getIndexedProperties(connection, indexedTypeId);
					while (!indexedProperties.Eof)
					{
						var propertyTypeId = (string)indexedProperties[EsConstants.PropertyId];
						dependentIds.Add(propertyTypeId);
						indexedProperties.MoveNext();
					}

					// The relationship row and the indexed type row are dependencies too, so
					// changing either one affects the cached list.
					dependentIds.Add(relationshipId);
					dependentIds.Add(indexedTypeId);
					indexedTypes.MoveNext();
				}

				var indexedFiles = getIndexedFiles(connection, id);
				while (!indexedFiles.Eof)
				{
					var id_ = (string)indexedFiles[EsConstants.PropertyId];
					var discoveryPath = (string)indexedFiles[EsConstants.PropertyDiscoveryPath];
					var extensions = (string)indexedFiles[EsConstants.PropertyExtensions];

					indexedConfiguration.IndexedFiles.Add(new FileConfiguration(indexedConfiguration, id_, discoveryPath, cacheItemType, cacheProperties, extensions));
					dependentIds.Add(id_);
					indexedFiles.MoveNext();
				}
					
				// The configuration's own id is added after its children.
				dependentIds.Add(id);
				indexedConfigurations.MoveNext();
			}

			// For example, one configuration with two types of three properties each, plus one
			// file, gives 2×(3+2)+1+1 = 12 ids.
			_idsToUpdate = dependentIds.ToArray();
		}

		private static InnovatorDataSet getIndexedConfigurations(IInnovatorDatabase connection)
		{
			// Reads every configuration row without a filter, using the isolation hints meant for
			// cache queries.
			var queryClause =
$@"
select [{EsConstants.PropertyId}], [{EsConstants.PropertyRootType}], [{EsConstants.PropertyName}]
from {_tableNameIndexedConfiguration} {connection.GetIsolationLevelSqlHintsForCacheQueries(true)}".ToString(CultureInfo.InvariantCulture);

			var queryParams = new InnovatorDBCommandParameterCollection();

			var result = connection.ExecuteSelectCommand(queryClause, queryParams);

			return result;
		}

		private static InnovatorDataSet getIndexedTypes(IInnovatorDatabase connection, string indexedConfigurationId)
		{
			var queryClause =
$@"select R.[{EsConstants.PropertyId}] '{PropertyRid}', I.[{EsConstants.PropertyId}] '{PropertyIid}', R.[{EsConstants.PropertyDiscoveryPath}], I.[{EsConstants.PropertyIndexedType}]
from {_tableNameIndexedConfigurationType} R {connection.GetIsolationLevelSqlHintsForCacheQueries(true)}
inner join {_tableNameIndexedType} I {connection.GetIsolationLevelSqlHintsForCacheQueries(true)} on I.[{EsConstants.PropertyId}] = R.[{EsConstants.PropertyRelatedId}]
where R.[{EsConstants.PropertySourceId}] = @sourceId".ToString(CultureInfo.InvariantCulture);
			var queryParams = new InnovatorDBCommandParameterCollection();
			queryParams.Add("@sourceId", InnovatorDataType.item_, indexedConfigurationId);

			var result = connection.ExecuteSelectCommand(queryClause, queryParams);

			return result;
		}

		private static InnovatorDataSet getIndexedFiles(IInnovatorDatabase connection, string indexedConfigurationId)
		{
			var queryClause =
				$@"
select [{EsConstants.PropertyId}], [{EsConstants.PropertyDiscoveryPath}], [{EsConstants.PropertyExtensions}]
from {_tableNameIndexedFile} {connection.GetIsolationLevelSqlHintsForCacheQueries(true)}
where [{EsConstants.PropertySourceId}] = @sourceId".ToString(CultureInfo.InvariantCulture);
			var queryParams = new InnovatorDBCommandParameterCollection();
			// The configuration id is bound as an item-typed parameter, not concatenated into the
			// SQL.
			queryParams.Add("@sourceId", InnovatorDataType.item_, indexedConfigurationId);

			var result = connection.ExecuteSelectCommand(queryClause, queryParams);

			return result;
		}

		private static InnovatorDataSet getIndexedProperties(IInnovatorDatabase connection, string indexedTypeId)
		{
			// Reads the property rows of one indexed type; the constructor uses only their ids.
			var queryClause =
$@"select [{EsConstants.PropertyId}], [{EsConstants.PropertyPropertyName}], [{EsConstants.PropertyIsSearch}], [{EsConstants.PropertyIsFacet}], [{EsConstants.PropertyIsUi}]
from {_tableNameIndexedProperty} {connection.GetIsolationLevelSqlHintsForCacheQueries(true)}
where [{EsConstants.PropertySourceId}] = @sourceId".ToString(CultureInfo.InvariantCulture);
			var queryParams = new InnovatorDBCommandParameterCollection();
			queryParams.Add("@sourceId", InnovatorDataType.item_, indexedTypeId);

			var result = connection.ExecuteSelectCommand(queryClause, queryParams);

			return result;
		}

		#endregion

		#region Public members
		/// <summary>
		/// Totals the per-configuration counts, so a type used in two configurations counts at
		/// least twice.
		/// </summary>
		public int CountIndexingTypeEntries(string indexedTypeId)
		{
			return this.Sum(ic => ic.CountIndexingTypeEntries(indexedTypeId));
		}

		public int CountTrackingRelationshipEntries(string indexedTypeId)
		{
			return this.Sum(ic => ic.CountTrackingRelationshipEntries(indexedTypeId));
		}

		/// <summary>
		/// Counts how often the item type's id appears in the versioned item type lists of every
		/// entry in every configuration. A type found in two paths adds 2.
		/// </summary>
		public int CountVersionableTypeEntries(ItemTypeInfo itemType)
		{
			int result = 0;
			foreach (var ic in this)
			{
				foreach (var versionedItemTypes in ic.GetVersionedItemTypes().Values)
				{
					result += versionedItemTypes.Count(it => it.Id == itemType.Id);
				}
			}

			return result;
		}

		/// <summary>
		/// Searches item type and file entries, because file entries also carry a relationship id.
		/// </summary>
		public ItemTypeConfiguration FindIndexedItemTypeByRelationshipId(string indexedConfigurationTypeId)
		{
			var result = FindByCriteria(ic => ic.AllIndexedConfigurations, it => it.RelationshipId, indexedConfigurationTypeId);
			return result;
		}

		/// <summary>
		/// Only item type entries are searched, so a file entry id finds nothing and throws.
		/// </summary>
		public ItemTypeConfiguration FindIndexedItemTypeById(string indexedItemTypeId)
		{
			var result = FindByCriteria(ic => ic.IndexedItemTypes, it => it.Id, indexedItemTypeId);
			return result;
		}

		// a generic search routine for use to avoid duplication of functionality in the above methods
		private ItemTypeConfiguration FindByCriteria(Func<IndexedConfiguration, IEnumerable<ItemTypeConfiguration>> listSelector, Func<ItemTypeConfiguration, string> propertySelector, string criteria)
		{
			foreach (var indexedConfiguration in this)
			{
				// Returns the first match, in configuration order and then entry order.
				var indexedItemTypeConfig = listSelector(indexedConfiguration).FirstOrDefault(it => propertySelector(it) == criteria);
				if (indexedItemTypeConfig != null)
				{
					return indexedItemTypeConfig;
				}
			}

			// No match raises an exception instead of returning null, so callers never receive
			// null.
			throw new InconsistentEsConfigException();
		}

		#endregion
	}
}
