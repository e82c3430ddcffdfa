/*
 * Builds the secured function body for an item type that supports both domain and mandatory access
 * control. The setters store the domain relationship info and the MAC policies. When all
 * dependencies exist, role-based, mandatory and domain SQL generators each produce a statement,
 * and their SQL is spliced into a SELECT over the item table. AccessLevelCombiningSqlGenerator
 * merges their results into the permission value that the query filters on. When dependencies are
 * missing, the inherited fallback body is used instead.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Inherited;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.RoleBased;

namespace Aras.Server.Core.AccessControl
{
    internal class ItemTypeInfoItemTypePermission : ItemTypePermission
    {
        /// <summary>
        /// Placeholders are: {0} the table name, {1} role-based SQL, {2} mandatory SQL or empty,
        /// {3} domain SQL or empty, {4} combining code. The WHERE keeps rows whose
        /// [permission_value] is above zero, so that alias has to come from the spliced fragments.
        /// </summary>
        private const string SecuredFunctionBodyTemplate = @"SELECT item.*, [permission_value].[id_$_permission] AS id_$_permission
FROM [innovator].{0} AS item
{1}
{2}
{3}
{4}
WHERE [permission_value].id_$_permission > 0";

        private readonly MacService _macService;
        private readonly MacConditionCompiler _macConditionCompiler;
        /// <summary>
        /// Starts empty so a function can be generated before SetDomainAccessControl is called; the
        /// setter replaces it with a snapshot list.
        /// </summary>
        private List<DerivedRelationshipInfo> _derivedRelationshipInfos;
        private readonly NonPersistingDerivedRelationshipSqlGenerator _nonPersistingDerivedRelationshipSqlGenerator;

        protected ItemTypeInfo ItemType { get; }
        public override string Name => ItemType.Name;
        public override string InstanceData => ItemType.InstanceData;

        protected IList<MacPolicy> MacPolicies { get; } = new List<MacPolicy>();
        public override bool IsDomainAccessControlSupported { get; } = true;
        public override bool IsMandatoryAccessControlSupported { get; } = true;

        public ItemTypeInfoItemTypePermission(ItemTypeInfo itemType, MacService macService, MacConditionCompiler macCompiler, IDatabase database, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IXProperties xProperties, ICachePermissions cachePermissions, IServerConnection serverConnection, IErrorLookup errorLookup) : base(database, cacheItemType, cacheProperties)
        {
            _macService = macService;
            _macConditionCompiler = macCompiler;
            ItemType = itemType;
            _derivedRelationshipInfos = new List<DerivedRelationshipInfo>();
            _nonPersistingDerivedRelationshipSqlGenerator = new NonPersistingDerivedRelationshipSqlGenerator(cacheItemType, cacheProperties, xProperties, cachePermissions, serverConnection, errorLookup);
        }

        public override void SetDomainAccessControl(IEnumerable<DerivedRelationshipInfo> derivedRelationshipInfos)
        {
            // ToList copies the sequence now, so later changes to the caller's source do not
            // affect generation.
            _derivedRelationshipInfos = derivedRelationshipInfos.ToList();
        }

        public override void SetMandatoryAccessControlPolicies(IEnumerable<MacPolicy> policies)
        {
            // Every policy is validated before anything changes, and all errors are joined with
            // CRLF into one exception. A rejected set therefore leaves the previous policies in
            // place.
            string errorMessage = string.Join("\r\n", policies.SelectMany(_macService.ValidateMacPolicy));
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new InnovatorServerException(errorMessage);
            }

            // Clears and refills the existing list rather than replacing it, so the MacPolicies
            // instance stays the same.
            MacPolicies.Clear();
            foreach (var policy in policies)
            {
                MacPolicies.Add(policy);
            }
        }

        protected override SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            var roleBasedAccessSqlGenerator = new RoleBasedAccessSqlGenerator();
            AccessControlStatement roleBasedCondition = roleBasedAccessSqlGenerator.GenerateSql(ItemType, EmptyAccessSqlGeneratorContext.Instance);

            var mandatoryAccessSqlGenerator = new MandatoryAccessSqlGenerator(_macConditionCompiler);
            AccessControlStatement mandatoryCondition = mandatoryAccessSqlGenerator.GenerateSql(ItemType, MacPolicies);

            var domainSqlGenerator = new DomainAccessSqlGenerator(_nonPersistingDerivedRelationshipSqlGenerator);
            AccessControlStatement domainAccessControlStatement = domainSqlGenerator.GenerateSql(ItemType, _derivedRelationshipInfos);

            // Role-based access is always a permission, and domain access adds a second permission
            // only when its generator returns a statement. Mandatory access is a restriction; when
            // it yields no statement, restrictions is an empty list.
            var permissions = new List<AccessControlStatement> { roleBasedCondition };
            if (domainAccessControlStatement != null)
            {
                permissions.Add(domainAccessControlStatement);
            }

            var restrictions = mandatoryCondition != null ? new List<AccessControlStatement> { mandatoryCondition } : new List<AccessControlStatement>();
            string levelFiltrationCode = AccessLevelCombiningSqlGenerator.GenerateSql(permissions, restrictions);

            string securedFunctionBody = string.Format(
                CultureInfo.InvariantCulture,
                SecuredFunctionBodyTemplate,
                Database.InnDatabase.GetTableName(InstanceData),
                roleBasedCondition.Sql,
                mandatoryCondition?.Sql ?? string.Empty,
                domainAccessControlStatement?.Sql ?? string.Empty,
                levelFiltrationCode);
            return new SecuredFunction(InstanceData, securedFunctionBody);
        }
    }
}
