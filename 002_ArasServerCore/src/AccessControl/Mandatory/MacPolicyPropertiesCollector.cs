/*
 * Gathers, for a set of policy conditions, what they read of one entity: the current item or the
 * current user. Each public method asks the visitor creator for a visitor bound to that entity and
 * to an item type. It then feeds every condition that parses to that visitor and returns the
 * visitor's properties container. Item properties are resolved against the item type the caller
 * passes in; user properties are resolved against the item type cached under a fixed id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Gathers what the policy conditions read of the current item or of the current user, so that
    /// it is loaded once before the condition lambdas run. A condition that is empty or does not
    /// parse reads nothing.
    /// </summary>
    internal class MacPolicyPropertiesCollector : IMacPolicyPropertiesCollector
    {
        /// <summary>
        /// Id under which the item type that user properties are resolved against is looked up in
        /// the item type cache.
        /// </summary>
        private const string UserItemTypeId = "45E899CD2859442982EB22BB2DF683E5";

        private readonly IMacConditionParser _macConditionParser;
        private readonly IItemPropertiesExpressionVisitorCreator _visitorCreator;
        private readonly ICacheItemType _cacheItemType;

        public MacPolicyPropertiesCollector(IMacConditionParser macConditionParser, IItemPropertiesExpressionVisitorCreator visitorCreator, ICacheItemType cacheItemType)
        {
            _macConditionParser = macConditionParser;
            _visitorCreator = visitorCreator;
            _cacheItemType = cacheItemType;
        }

        public MacPropertiesContainer CollectItemProperties(IEnumerable<MacCondition> discoverAndGetConditions, ItemTypeInfo itemTypeInfo)
        {
            return Collect(discoverAndGetConditions, _visitorCreator.Create(CurrentEntityType.CurrentItem, itemTypeInfo));
        }

        public MacPropertiesContainer CollectUserProperties(IEnumerable<MacCondition> discoverAndGetConditions)
        {
            // Looked up through the cache on each call, not held in a field.
            var userItemType = _cacheItemType.GetItemType(CriteriaType.Id, UserItemTypeId);
            return Collect(discoverAndGetConditions, _visitorCreator.Create(CurrentEntityType.CurrentUser, userItemType));
        }

        private MacPropertiesContainer Collect(IEnumerable<MacCondition> conditions, ItemPropertiesExpressionVisitor visitor)
        {
            // All conditions go to the one visitor, so its container gathers the properties of
            // every condition together.
            foreach (var condition in conditions)
            {
                var expression = _macConditionParser.Parse(condition, out var errors);
                // A condition with any parse error is skipped whole, even when the parser still
                // returned an expression.
                if (expression is not null && !errors.Any())
                {
                    expression.Accept(visitor);
                }
            }

            return visitor.PropertiesContainer;
        }
    }
}
