/*
 * Builds the secured function SQL for relationship item types. A type without source access gets
 * the base behavior. A type that uses its source's access takes its permission from the source
 * item type, combined with mandatory access control. The source-based generator is chosen when the
 * source, or any type reached further along a chain of use-source-access relationships, is under
 * domain or mandatory access control. Otherwise the legacy permission-based generator is used.
 * DependsOn adds the source item type's name to the base dependencies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Inherited;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.RoleBased;

internal sealed class RelationshipItemTypePermission : ItemTypeInfoItemTypePermission
{
    /// <summary>
    /// {0} is the relationship table and {1} the inherited access SQL. {2} is the MAC SQL or empty.
    /// {3} is the combining SQL, which must define permission_value. Rows whose combined
    /// id_$_permission is 0 or below are filtered out.
    /// </summary>
    private const string SecuredFunctionBodyTemplate =
@"SELECT item.*, [permission_value].[id_$_permission] AS id_$_permission
FROM [innovator].{0} AS item
{1}
{2}
{3}
WHERE [permission_value].id_$_permission > 0";

    private readonly MacService _macService;

    private readonly MacConditionCompiler _macConditionCompiler;

    private readonly ICacheRelationshipType _cacheRelationshipType;

    private readonly IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> _derivedRelationshipInfoUnderDomainAccessControlQuery;
    /// <summary>
    /// CalculateDependsOn runs on the first DependsOn read only, and its result is reused
    /// afterwards.
    /// </summary>
    private readonly Lazy<IReadOnlyCollection<string>> _lazyDependsOn;

    public override IReadOnlyCollection<string> DependsOn => _lazyDependsOn.Value;

    public RelationshipItemTypePermission(
        ItemTypeInfo itemType,
        MacService macService,
        MacConditionCompiler macCompiler,
        IDatabase database,
        ICacheItemType cacheItemType,
        ICacheRelationshipType cacheRelationshipType,
        ICacheProperties cacheProperties,
        IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> derivedRelationshipInfoUnderDomainAccessControlQuery,
        IXProperties xProperties,
        ICachePermissions cachePermissions,
        IServerConnection serverConnection,
        IErrorLookup errorLookup)
        : base(itemType, macService, macCompiler, database, cacheItemType, cacheProperties, xProperties, cachePermissions, serverConnection, errorLookup)
    {
        _macService = macService;
        _macConditionCompiler = macCompiler;
        _cacheRelationshipType = cacheRelationshipType;
        _derivedRelationshipInfoUnderDomainAccessControlQuery = derivedRelationshipInfoUnderDomainAccessControlQuery;
        _lazyDependsOn = new Lazy<IReadOnlyCollection<string>>(CalculateDependsOn);
    }

    protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
    {
        if (!ItemType.IsRelationshipAndUseSrcAccess)
        {
            return base.CreateSecuredFunctionWhenAllDependsOnExist();
        }

        // Only the source type itself is tested here, but both checks walk further up the source
        // chain on their own.
        string securedFunctionBodySql = IsSourceUnderDomainOrMandatoryAccessControl(ItemType)
            ? CreateSourceBasedSecuredFunctionBody()
            : CreateLegacyIndependentSecuredFunctionBody();

        return new SecuredFunction(InstanceData, securedFunctionBodySql);
    }

    private bool IsSourceUnderDomainOrMandatoryAccessControl(ItemTypeInfo itemType)
    {
        var source = GetSourceItemType(itemType);
        return IsUnderDomainAccessControl(source) || IsUnderMandatoryAccessControl(source);
    }

    /// <summary>
    /// Asks the derived relationship query for this type first. If nothing is found and the type
    /// itself uses source access, it recurses into its source. Recursion stops at a null type or at
    /// a type without source access. For a chain A to B to C with only C under DAC, the check on A
    /// returns true.
    /// </summary>
    private bool IsUnderDomainAccessControl(ItemTypeInfo itemType)
    {
        if (itemType == null)
        {
            return false;
        }

        var derivedRelationshipInfos = _derivedRelationshipInfoUnderDomainAccessControlQuery.Ask(
            new DerivedRelationshipInfoUnderDomainAccessControlContext(itemType.Id));
        if (derivedRelationshipInfos != null && derivedRelationshipInfos.Any())
        {
            return true;
        }

        if (!itemType.IsRelationshipAndUseSrcAccess)
        {
            return false;
        }

        var source = GetSourceItemType(itemType);
        return IsUnderDomainAccessControl(source);
    }

    /// <summary>
    /// Follows the same walk as IsUnderDomainAccessControl, but tests MacService for each type on
    /// the chain.
    /// </summary>
    private bool IsUnderMandatoryAccessControl(ItemTypeInfo itemType)
    {
        if (itemType == null)
        {
            return false;
        }

        if (_macService.IsItemTypeControlled(itemType.Id))
        {
            return true;
        }

        if (!itemType.IsRelationshipAndUseSrcAccess)
        {
            return false;
        }

        var source = GetSourceItemType(itemType);
        return IsUnderMandatoryAccessControl(source);
    }

    /// <summary>
    /// Finds the relationship type by the item type's name. Returns null when there is no
    /// relationship type, its SourceId is empty, or the source is not in the item type cache.
    /// </summary>
    private ItemTypeInfo GetSourceItemType(ItemTypeInfo itemType)
    {
        var relTypeInfo = _cacheRelationshipType.TryGetRelTypeInfo(
            CriteriaForRelationshipType.Name, itemType.Name);
        if (string.IsNullOrEmpty(relTypeInfo?.SourceId))
        {
            return null;
        }

        return CacheItemType.TryGetItemType(
            CriteriaType.Id, relTypeInfo.SourceId);
    }

    private string CreateSourceBasedSecuredFunctionBody()
    {
        var sourceBasedUseSrcAccessSqlGenerator = new SourceBasedUseSrcAccessSqlGenerator(
            Database,
            CacheItemType,
            _cacheRelationshipType);

        var inheritedStatement = sourceBasedUseSrcAccessSqlGenerator.GenerateSql(
            ItemType,
            EmptyAccessSqlGeneratorContext.Instance);

        return CreateSecuredFunctionBody(inheritedStatement);
    }

    private string CreateLegacyIndependentSecuredFunctionBody()
    {
        var permissionBasedUseSrcAccessSqlGenerator = new PermissionBasedUseSrcAccessSqlGenerator();

        var inheritedStatement = permissionBasedUseSrcAccessSqlGenerator.GenerateSql(
            ItemType,
            EmptyAccessSqlGeneratorContext.Instance);

        return CreateSecuredFunctionBody(inheritedStatement);
    }

    /// <summary>
    /// The MAC generator may return null. In that case the combiner gets an empty MAC list and {2}
    /// becomes an empty string. The inherited statement list always holds exactly one entry. The
    /// table name comes from InstanceData.
    /// </summary>
    private string CreateSecuredFunctionBody(AccessControlStatement inheritedStatement)
    {
        var macGenerator = new MandatoryAccessSqlGenerator(_macConditionCompiler);
        var macStatement = macGenerator.GenerateSql(ItemType, MacPolicies);

        var inheritedStatements = new List<AccessControlStatement>
        {
            inheritedStatement
        };

        var macStatements = macStatement is null
            ? new List<AccessControlStatement>()
            : new List<AccessControlStatement>
            {
                macStatement
            };

        var accessLevelCombiningSql = AccessLevelCombiningSqlGenerator.GenerateSql(
            inheritedStatements,
            macStatements);

        return string.Format(
            CultureInfo.InvariantCulture,
            SecuredFunctionBodyTemplate,
            Database.InnDatabase.GetTableName(InstanceData),
            inheritedStatement.Sql,
            macStatement?.Sql ?? string.Empty,
            accessLevelCombiningSql);
    }

    /// <summary>
    /// The source name is added only for use-source-access types whose source resolves. A new list
    /// is returned each time this runs, which is once per instance through the Lazy.
    /// </summary>
    private IReadOnlyCollection<string> CalculateDependsOn()
    {
        var dependsOn = Enumerable.Empty<string>();

        if (ItemType.IsRelationshipAndUseSrcAccess)
        {
            var source = GetSourceItemType(ItemType);
            if (source != null)
            {
                dependsOn = new List<string>()
                {
                    source.Name
                };
            }
        }

        return base.DependsOn.Concat(dependsOn).ToList();
    }
}
