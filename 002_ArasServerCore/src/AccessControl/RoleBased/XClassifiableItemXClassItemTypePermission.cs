/*
 * Builds the secured function for the relationship type that links xclassifiable items to
 * xclasses. Each row's permission comes from the source item's secured function, combined by
 * bitwise AND with classification permissions evaluated on the related xclass. Those are evaluated
 * against an identity list extended with dynamic identities. Mandatory access control is not
 * supported, and the base receives null MAC service and compiler. DependsOn adds the source item
 * type's name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.RoleBased;

internal sealed class XClassifiableItemXClassItemTypePermission : ItemTypeInfoItemTypePermission
{
    /// <summary>
    /// IsAutoRelationshipOnXClass compares item types' morphae source ids against this id.
    /// </summary>
    private const string XClassifiableItemXClassItemTypeId = "930ACA5CE9AC49708F730EEDFE9AB885";

    private const string SecuredFunctionBodyTemplate = @"
SELECT item_xclass.*, gdp.id_$_permission
FROM [innovator].{0} item_xclass
INNER JOIN [innovator].{1} item ON item.id = item_xclass.source_id
	OUTER APPLY
	(
		SELECT CAST(
		(
			SELECT iden_list.iden + ',' FROM (
				SELECT @identity_list + ',' +
					(CASE
						WHEN item.created_by_id = @cur_user_id
						THEN (/*Creator*/ '8FE5430B42014D94AE83246F299D9CC4')
						ELSE ''
					END) + ',' +
					(CASE
						WHEN CHARINDEX(item.managed_by_id COLLATE Latin1_General_BIN2, @identity_list) > 0
						THEN (/*Manager*/ '9200A800443E4A5AAA80D0BCE5760307')
						ELSE ''
					END) + ',' +
					(CASE
						WHEN CHARINDEX(item.owned_by_id COLLATE Latin1_General_BIN2, @identity_list) > 0
						THEN (/*Owner*/ '538B300BB2A347F396C436E9EEE1976C')
						ELSE ''
					END) as iden
				UNION ALL
				SELECT [TEAM_ROLE] as iden 
				FROM innovator.[TEAM_IDENTITY] 
				WHERE [SOURCE_ID] = item.team_id 
					AND (CHARINDEX([RELATED_ID] COLLATE Latin1_General_BIN2, @identity_list) > 0)
				UNION ALL
				SELECT top 1 /*Team*/ '275764859FDE49AF817571E8BFD8CBB5' 
				FROM innovator.[TEAM_IDENTITY] 
				WHERE [SOURCE_ID] = item.team_id 
					AND (CHARINDEX([RELATED_ID] COLLATE Latin1_General_BIN2, @identity_list) > 0)
			) as iden_list
			FOR XML PATH ('')
		)
		AS VARCHAR(max)) as identity_list
	) as dynamicIdentityResolved
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN (@type = 'can_delete')
			THEN (SELECT id_$_permission FROM secured.{1}('can_update',@identity_list,@identity_list_id,@cur_user_id,@perms_having_can_get,@env_attrs) WHERE ID = item.id)
				& (SELECT p FROM [innovator].[EvaluatePermissionItemClassification]('can_get_isclassified', item_xclass.related_id, dynamicIdentityResolved.identity_list, '{2}'))
				& (SELECT p FROM [innovator].[EvaluatePermissionItemClassification]('can_unclassify', item_xclass.related_id, dynamicIdentityResolved.identity_list, '{2}'))
		WHEN (@type = 'can_update')
			THEN 0
		ELSE
			(SELECT id_$_permission FROM secured.{1}(@type,@identity_list,@identity_list_id,@cur_user_id,@perms_having_can_get,@env_attrs) WHERE ID = item.id)
			& (SELECT p FROM [innovator].[EvaluatePermissionItemClassification]('can_get_isclassified', item_xclass.related_id, dynamicIdentityResolved.identity_list, '{2}'))
	END
) gdp
WHERE gdp.id_$_permission > 0";

    /// <summary>
    /// Reported as false because this type's SQL never includes a MAC statement.
    /// </summary>
    public override bool IsMandatoryAccessControlSupported => false;

    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly Lazy<IReadOnlyCollection<string>> _lazyDependsOn;

    public override IReadOnlyCollection<string> DependsOn => _lazyDependsOn.Value;

    public XClassifiableItemXClassItemTypePermission(
        ItemTypeInfo itemType,
        IDatabase database,
        ICacheItemType cacheItemType,
        ICacheRelationshipType cacheRelationshipType,
        ICacheProperties cacheProperties,
        IXProperties xProperties,
        ICachePermissions cachePermissions,
        IServerConnection serverConnection,
        IErrorLookup errorLookup)
        : base(itemType, null, null, database, cacheItemType, cacheProperties, xProperties, cachePermissions, serverConnection, errorLookup)
    {
        _cacheRelationshipType = cacheRelationshipType;
        _lazyDependsOn = new Lazy<IReadOnlyCollection<string>>(CalculateDependsOn);
    }

    /// <summary>
    /// Unlike GetSourceItemType, these lookups use the non-Try getters, keyed by item type id and
    /// by source id.
    /// </summary>
    protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
    {
        var relationshipTypeInfo = _cacheRelationshipType.GetRelTypeInfo(CriteriaForRelationshipType.ItemTypeId, ItemType.Id);
        var sourceItemTypeInfo = CacheItemType.GetItemType(CriteriaType.Id, relationshipTypeInfo.SourceId);

        var securedFunctionBodySql = string.Format(CultureInfo.InvariantCulture, SecuredFunctionBodyTemplate,
                                                   Database.InnDatabase.GetTableName(ItemType.InstanceData),
                                                   Database.InnDatabase.GetTableName(
                                                       sourceItemTypeInfo.InstanceData),
                                                   sourceItemTypeInfo.Id);

        return new SecuredFunction(InstanceData, securedFunctionBodySql);
    }

    /// <summary>
    /// Matches when this type's morphae source ids contain the xclassifiable-item id, using
    /// GuidModuleInternal's comparer.
    /// </summary>
    public static bool IsAutoRelationshipOnXClass(ItemTypeInfo itemType) =>
        itemType.MorphaeSourceIds.Contains(XClassifiableItemXClassItemTypeId, GuidModuleInternal.EqualityComparer);

    /// <summary>
    /// When the source cannot be resolved, the base dependencies are returned unchanged.
    /// </summary>
    private IReadOnlyCollection<string> CalculateDependsOn()
    {
        var sourceItemTypeInfo = GetSourceItemType(ItemType);
        if (sourceItemTypeInfo != null)
        {
            return base.DependsOn.Concat(new[] { sourceItemTypeInfo.Name }).ToArray();
        }

        return base.DependsOn;
    }

    /// <summary>
    /// Resolves the source by relationship type name. Returns null when the relationship type is
    /// missing, has an empty SourceId, or its source is not cached.
    /// </summary>
    private ItemTypeInfo GetSourceItemType(ItemTypeInfo itemType)
    {
        var relTypeInfo = _cacheRelationshipType.TryGetRelTypeInfo(CriteriaForRelationshipType.Name,
                                                                  itemType.Name);
        if (string.IsNullOrEmpty(relTypeInfo?.SourceId))
        {
            return null;
        }

        return CacheItemType.TryGetItemType(CriteriaType.Id, relTypeInfo.SourceId);
    }
}
