using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// What the item type permissions and the environment attribute events need of mandatory access
    /// control: the checks of a policy's conditions, the policies that use an environment attribute
    /// or apply to an item type, and the database function that reads environment attributes.
    /// Only policies in the "Active" state count.
    /// </summary>
    internal sealed class MacService
    {
        private const string ActivePolicyState = "Active";

        private readonly IDatabase _database;
        private readonly ICachePermissions _cachePermissions;
        private readonly MacConditionParser _macConditionParser;
        private readonly MacConditionValidator _macConditionValidator;
        private readonly IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> _findMacPoliciesByStateQuery;
        private readonly IQuery<FindEnvironmentAttributeByIdContext, EnvironmentAttributeInfo> _findEnvironmentAttributeByIdQuery;

        public MacService(
            Innovator innovator,
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            ICacheIdentity cacheIdentity,
            ICachePermissions cachePermissions,
            IErrorLookup errorLookup,
            IXProperties xProperties,
            ISessionI18nProvider sessionI18NProvider)
        {
            _database = database;
            _cachePermissions = cachePermissions;
            _macConditionParser = new MacConditionParser(innovator, cacheProperties, errorLookup, xProperties, cachePermissions);
            _macConditionValidator = new MacConditionValidator(
                _macConditionParser,
                new FindEnvironmentAttributeByNameQuery(cachePermissions, errorLookup),
                new PropertyInfoByPropertyQuery(cacheItemType, cacheProperties, xProperties),
                errorLookup,
                sessionI18NProvider);
            _findMacPoliciesByStateQuery = new SqlFindMacPoliciesByStateQuery(database, cacheItemType, cacheIdentity);
            _findEnvironmentAttributeByIdQuery = new FindEnvironmentAttributeByIdQuery(cachePermissions);
        }

        /// <summary>
        /// Rewrites the database function that reads environment attributes from a request, so
        /// that it returns one column per environment attribute defined now.
        /// </summary>
        public void RegeneratePolicyEnvironmentAttributeParser()
        {
            new ChangeParseEnvironmentAttributesFunctionCommand(_database)
                .Execute(new PolicyEnvironmentAttributeParserContext(_cachePermissions.GetPolicyAccessEnvironmentAttributes()));
        }

        /// <summary>
        /// Throws InvalidOperationException when no environment attribute has the id.
        /// </summary>
        public EnvironmentAttributeInfo GetEnvironmentAttribute(string id)
        {
            return _findEnvironmentAttributeByIdQuery.Ask(new FindEnvironmentAttributeByIdContext(id));
        }

        /// <summary>
        /// The active policies with a condition that names the attribute. Conditions that do not
        /// parse are not counted.
        /// </summary>
        public IReadOnlyCollection<MacPolicy> GetMacPoliciesThatUseEnvironmentAttribute(EnvironmentAttributeInfo attribute)
        {
            return GetActivePolicies()
                .Where(policy => policy.EnumerateConditions()
                    .Select(condition => _macConditionParser.Parse(condition, out _))
                    .Where(expression => expression != null)
                    .Any(expression =>
                    {
                        var visitor = new IsEnvironmentAttributeUsedInPolicyVisitor(attribute.Name);
                        expression.Accept(visitor);
                        return visitor.IsUsed;
                    }))
                .ToList();
        }

        /// <summary>
        /// The errors of all of the policy's conditions; none for a valid policy.
        /// </summary>
        public IEnumerable<string> ValidateMacPolicy(MacPolicy policy)
        {
            return policy.EnumerateConditions().SelectMany(condition => _macConditionValidator.Validate(condition));
        }

        /// <summary>
        /// Whether an active policy applies to the item type.
        /// </summary>
        public bool IsItemTypeControlled(string itemTypeId)
        {
            return GetActivePolicies().Any(policy => policy.AppliedTo.Any(itemType => GuidModuleInternal.EqualityComparer.Equals(itemType.Id, itemTypeId)));
        }

        private IReadOnlyCollection<MacPolicy> GetActivePolicies()
        {
            return _findMacPoliciesByStateQuery.Ask(new FindMacPoliciesByStateContext(ActivePolicyState));
        }

        /// <summary>
        /// The property a condition names, looked up by name among the properties and allowed
        /// x-properties of its query item's item type.
        /// </summary>
        private sealed class PropertyInfoByPropertyQuery : IQuery<Property, PropertyInfo>
        {
            private readonly ICacheItemType _cacheItemType;
            private readonly ICacheProperties _cacheProperties;
            private readonly IXProperties _xProperties;

            public PropertyInfoByPropertyQuery(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IXProperties xProperties)
            {
                _cacheItemType = cacheItemType;
                _cacheProperties = cacheProperties;
                _xProperties = xProperties;
            }

            public PropertyInfo Ask(Property property)
            {
                var queryItemProperty = property.QueryItemProperty;
                ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, queryItemProperty.QueryItem.ItemTypeId);
                return itemType.GetProperties(_cacheProperties)
                    .Concat(_xProperties.GetAllowedXProperties(itemType.Id, true))
                    .First(propertyInfo => !propertyInfo.IsTranslation && string.Equals(propertyInfo.Name, queryItemProperty.Name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
