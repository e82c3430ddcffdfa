/*
 * Builds the SQL secured function for an item type whose rows inherit access from a source item.
 * GetSourceItemType resolves the source through the relationship-type cache by item type Id.
 * CalculateDependsOn adds that source's name to the base dependencies, and this list is computed
 * lazily once. CreateSecuredFunctionWhenAllDependsOnExist formats the item and source table names
 * into the template. IsContentPropertyItem is a separate static test on an item type's
 * MorphaeSourceIds.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Inherited
{
    internal sealed class ContentPropertyItemsItemTypePermission : ItemTypeInfoItemTypePermission
    {
        private const string CmfPropertyItemTypeId = "D003393AB1E447B3A8D3B274CAA70F69";

        private const string CmfSecuredFunctionTemplate = @"
SELECT 
	item.*, gdp.id_$_permission
FROM innovator.{0} item
INNER JOIN secured.{1}('can_get', @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) DocumentItem ON DocumentItem.[ID] = item.[SOURCE_ID]
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0 THEN 9
		ELSE (SELECT p FROM innovator.EvaluatePermissions(@type, item.PERMISSION_ID, item.created_by_id, DocumentItem.managed_by_id, DocumentItem.owned_by_id, DocumentItem.team_id, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C'))
	END
) gdp
WHERE @type IN ('can_discover', 'can_get', 'can_change_access', 'show_permissions_warning') AND gdp.id_$_permission > 1
UNION ALL
SELECT 
	item.*, gdp.id_$_permission
FROM innovator.{0} item
INNER JOIN secured.{1}(@type, @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) DocumentItem ON DocumentItem.[ID] = item.[SOURCE_ID]
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0 THEN 9
		ELSE (SELECT p FROM innovator.EvaluatePermissions('can_get', item.PERMISSION_ID, item.created_by_id, DocumentItem.managed_by_id, DocumentItem.owned_by_id, DocumentItem.team_id, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C'))
	END
) gdp
WHERE @type IN ('can_update') AND gdp.id_$_permission > 1
UNION ALL
SELECT 
	item.*, 9 as id_$_permission
FROM innovator.{0} item
INNER JOIN secured.{1}('can_update', @identity_list, @identity_list_id, @cur_user_id, @perms_having_can_get, @env_attrs) DocumentItem ON DocumentItem.[ID] = item.[SOURCE_ID]
WHERE @type IN ('can_delete')";

        private readonly ICacheRelationshipType _cacheRelationshipType;
        /// <summary>
        /// Created in the constructor but evaluated on the first DependsOn read, so the caches are
        /// consulted then, once, and the list is reused afterwards.
        /// </summary>
        private readonly Lazy<IReadOnlyCollection<string>> _lazyDependsOn;

        public override IReadOnlyCollection<string> DependsOn => _lazyDependsOn.Value;

        public override bool IsMandatoryAccessControlSupported => false;

        public ContentPropertyItemsItemTypePermission(
            ItemTypeInfo itemType,
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheRelationshipType cacheRelationshipType,
            ICacheProperties cacheProperties,
            IXProperties xProperties,
            ICachePermissions cachePermissions,
            IServerConnection serverConnection,
            IErrorLookup errorLookup) : base(itemType, null, null, database, cacheItemType, cacheProperties, xProperties, cachePermissions, serverConnection, errorLookup)
        {
            _cacheRelationshipType = cacheRelationshipType;
            _lazyDependsOn = new Lazy<IReadOnlyCollection<string>>(CalculateDependsOn);
        }

        protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            // The source comes from the same lookup that CalculateDependsOn uses to list it as a
            // dependency.
            string sourceItemTypeName = GetSourceItemType(ItemType).InstanceData;

            // InvariantCulture keeps the formatting independent of the server's locale.
            string body = string.Format(
                CultureInfo.InvariantCulture,
                CmfSecuredFunctionTemplate,
                Database.InnDatabase.GetTableName(InstanceData),
                Database.InnDatabase.GetTableName(sourceItemTypeName));

            return new SecuredFunction(InstanceData, body);
        }

        /// <summary>
        /// Looks up the relationship type by the item type's Id, then the item type whose Id is
        /// that relationship's SourceId. Returns null when no relationship type is found or its
        /// SourceId is null or empty.
        /// </summary>
        private ItemTypeInfo GetSourceItemType(ItemTypeInfo itemType)
        {
            RelationshipTypeInfo relationshipType = _cacheRelationshipType.TryGetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, itemType.Id);
            if (string.IsNullOrEmpty(relationshipType?.SourceId))
            {
                return null;
            }

            return CacheItemType.TryGetItemType(CriteriaType.Id, relationshipType.SourceId);
        }

        private IReadOnlyCollection<string> CalculateDependsOn()
        {
            IEnumerable<string> relatedSourceItemTypeName = Enumerable.Empty<string>();
            // Only relationship item types add a source dependency. For any other type, or when
            // the source can't be resolved, the result equals the base list.
            if (ItemType.IsRelationship)
            {
                ItemTypeInfo sourceItemType = GetSourceItemType(ItemType);
                if (sourceItemType != null)
                {
                    relatedSourceItemTypeName = new List<string> { sourceItemType.Name };
                }
            }

            // ToList materializes the sequence so the Lazy caches a fixed list.
            return base.DependsOn.Concat(relatedSourceItemTypeName).ToList();
        }

        public static bool IsContentPropertyItem(ItemTypeInfo itemType) => itemType.MorphaeSourceIds.Contains(CmfPropertyItemTypeId, GuidModuleInternal.EqualityComparer);
    }
}
