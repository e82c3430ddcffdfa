/*
 * Filters a fetch-permissions result down to the users that every active mandatory access control
 * policy for the item type admits. HandleResultWithMacLogic gathers the distinct can-get and
 * can-discover conditions and asks the properties collector which data those conditions read. It
 * then runs at most one batch query per kind of data over all result item ids: item properties,
 * attributes, xClass classifications, xProperty-defined flags, xProperty values and user
 * visibility identities. Each policy is compiled once per call into a lambda plus a set of exempt
 * user ids. Per item and per user, the loaded data becomes item and user views, and any user a
 * policy denies is removed from that item's UserIds in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemProperties;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac
{
    internal class MacHandler : IMacHandler
    {
        /// <summary>
        /// Supplies the active policies for an item type and the cached per-user data that the
        /// policy lambdas receive as the current user.
        /// </summary>
        private readonly IActiveMacPoliciesWithUsersCache _activeMacPoliciesWithUsersCache;
        /// <summary>
        /// Expands each exempt identity into its user ids when a policy's exemption set is built.
        /// </summary>
        private readonly IUserIdentityCache _userIdentityCache;

        /// <summary>
        /// Decides from the conditions which item data must be loaded; the container it returns
        /// gates every Load method below.
        /// </summary>
        private readonly IMacPolicyPropertiesCollector _macPolicyPropertiesCollector;
        private readonly IMacPolicyLambdasCollector _macPolicyLambdasCollector;

        /// <summary>
        /// Each of these queries returns a map keyed by item id, and HandleResultWithMacLogic runs
        /// each one at most once per call.
        /// </summary>
        private readonly IQuery<MacCurrentItemPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentItemPropertiesQuery;
        private readonly IQuery<MacCurrentItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentItemAttributesQuery;
        private readonly IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXClassClassifications;
        private readonly IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXPropertyDefined;
        private readonly IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>> _fetchXPropertiesByItemId;
        private readonly IQuery<HasUserVisibilityPolicyAccessContext, IDictionary<string, ISet<string>>> _hasUserVisibilityQuery;

        public MacHandler(IActiveMacPoliciesWithUsersCache activeMacPoliciesWithUsersCache,
            IUserIdentityCache userIdentityCache,
            IMacPolicyPropertiesCollector macPolicyPropertiesCollector,
            IMacPolicyLambdasCollector macPolicyLambdasCollector,
            IQuery<MacCurrentItemPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentItemPropertiesQuery,
            IQuery<MacCurrentItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentItemAttributesQuery,
            IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXClassClassifications,
            IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXPropertyDefined,
            IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>> fetchXPropertiesByItemId,
            IQuery<HasUserVisibilityPolicyAccessContext, IDictionary<string, ISet<string>>> hasUserVisibilityQuery)
        {
            _activeMacPoliciesWithUsersCache = activeMacPoliciesWithUsersCache;
            _userIdentityCache = userIdentityCache;

            _macPolicyPropertiesCollector = macPolicyPropertiesCollector;
            _macPolicyLambdasCollector = macPolicyLambdasCollector;

            _macCurrentItemPropertiesQuery = macCurrentItemPropertiesQuery;
            _macCurrentItemAttributesQuery = macCurrentItemAttributesQuery;
            _fetchXClassClassifications = fetchXClassClassifications;
            _fetchXPropertyDefined = fetchXPropertyDefined;
            _fetchXPropertiesByItemId = fetchXPropertiesByItemId;
            _hasUserVisibilityQuery = hasUserVisibilityQuery;
        }

        public void HandleResultWithMacLogic(ItemTypeInfo itemType, FetchPermissionsResult result)
        {
            // An empty result has no users to filter, so no cache lookups or queries run.
            if (!result.Any())
            {
                return;
            }

            var macPolicies = _activeMacPoliciesWithUsersCache.GetActiveMacPoliciesHavingCanGetAndCanDiscover(itemType.Id);
            var conditions = macPolicies.GetDistinctCanDiscoverAndCanGetConditions();
            // With no conditions to evaluate, the result is left unchanged.
            if (!conditions.Any())
            {
                return;
            }

            // All data is loaded in batches for every item id before the loops; a loader returns
            // null when no condition needs its kind of data, and CreateCurrentItem treats that
            // null as no data for every item.
            var propertiesContainer = _macPolicyPropertiesCollector.CollectItemProperties(conditions, itemType);
            var itemPropertiesByItemId = LoadItemProperties(propertiesContainer, itemType, result.ItemIds);
            var itemAttributesByItemId = LoadItemAttributes(propertiesContainer, itemType, result.ItemIds);
            var xClassClassificationsByItemId = LoadXClassClassifications(propertiesContainer, itemType, result.ItemIds);
            var xPropertyDefinedByItemId = LoadXPropertyDefinitions(propertiesContainer, itemType, result.ItemIds);
            var xPropertiesByItemId = LoadXProperties(propertiesContainer, itemType, result.ItemIds);
            var userVisibilityIdentityIdsByItemId = LoadUserVisibilityIdentities(propertiesContainer, result.ItemIds);
            var compiledMacPolicies = GetCompiledMacPolicies(itemType, macPolicies);

            foreach (var resultItem in result)
            {
                var currentItem = CreateCurrentItem(resultItem.ItemId, itemPropertiesByItemId, itemAttributesByItemId, xClassClassificationsByItemId, xPropertyDefinedByItemId, xPropertiesByItemId, userVisibilityIdentityIdsByItemId);
                // ToList takes a snapshot, so removing a denied user from UserIds inside the loop
                // doesn't change the sequence being iterated.
                foreach (var userId in resultItem.UserIds.ToList())
                {
                    // The user view is rebuilt from the cache for every item the user appears on.
                    var currentUser = CreateCurrentUser(userId);
                    // Access is the conjunction of all policies: All stops at the first policy
                    // that denies, and a policy grants without running its lambda when the user is
                    // exempt from it. Example: with P1 (user exempt) and P2 (lambda returns
                    // false), the user is removed.
                    bool isAllowedAccess = compiledMacPolicies.All(mpc => mpc.HasAccess(userId, currentItem, currentUser));
                    if (!isAllowedAccess)
                    {
                        resultItem.UserIds.Remove(userId);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the condition-referenced item properties for all item ids in one query; null or
        /// empty Properties yields null without querying, and the other loaders follow the same
        /// pattern for their own part of the container.
        /// </summary>
        private IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> LoadItemProperties(MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
        {
            if (propertiesContainer?.Properties is not null && propertiesContainer.Properties.Any())
            {
                var context = new MacCurrentItemPropertiesQueryContext(propertiesContainer.Properties, itemType, itemIds);
                return _macCurrentItemPropertiesQuery.Ask(context);
            }

            return null;
        }

        private IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> LoadItemAttributes(MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
        {
            if (propertiesContainer?.Attributes is not null && propertiesContainer.Attributes.Any())
            {
                // Unlike the other loaders, this query receives only the item type's name.
                var context = new MacCurrentItemAttributesQueryContext(propertiesContainer.Attributes, itemIds, itemType.Name);
                return _macCurrentItemAttributesQuery.Ask(context);
            }

            return null;
        }

        private IDictionary<string, IReadOnlyDictionary<string, bool>> LoadXClassClassifications(MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
        {
            if (propertiesContainer?.IsClassifiedByXClassConditions is not null && propertiesContainer.IsClassifiedByXClassConditions.Any())
            {
                var context = new XClassClassificationsByItemIdQueryContext(itemIds, propertiesContainer.IsClassifiedByXClassConditions, itemType);
                return _fetchXClassClassifications.Ask(context);
            }

            return null;
        }

        private IDictionary<string, IReadOnlyDictionary<string, bool>> LoadXPropertyDefinitions(MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
        {
            if (propertiesContainer?.IsXPropertyDefinedConditions is not null && propertiesContainer.IsXPropertyDefinedConditions.Any())
            {
                var context = new XPropertyDefinedByItemIdQueryContext(itemIds, propertiesContainer.IsXPropertyDefinedConditions, itemType);
                return _fetchXPropertyDefined.Ask(context);
            }

            return null;
        }

        private IDictionary<string, IReadOnlyDictionary<string, object>> LoadXProperties(MacPropertiesContainer propertiesContainer, ItemTypeInfo itemType, IEnumerable<string> itemIds)
        {
            if (propertiesContainer?.XProperties is not null && propertiesContainer.XProperties.Any())
            {
                var context = new XPropertiesByItemIdQueryContext(itemIds, propertiesContainer.XProperties, itemType);
                return _fetchXPropertiesByItemId.Ask(context);
            }

            return null;
        }

        /// <summary>
        /// Runs only when the collector produced visibility policy SQL; the result maps an item id
        /// to identity ids.
        /// </summary>
        private IDictionary<string, ISet<string>> LoadUserVisibilityIdentities(MacPropertiesContainer propertiesContainer, IEnumerable<string> itemIds)
        {
            if (!string.IsNullOrEmpty(propertiesContainer?.UserVisibilityPolicySql))
            {
                var context = new HasUserVisibilityPolicyAccessContext(itemIds, propertiesContainer.UserVisibilityPolicySql);
                return _hasUserVisibilityQuery.Ask(context);
            }

            return null;
        }

        /// <summary>
        /// Builds one compiled policy per active policy, in the same order, pairing the lambda
        /// created for this item type with the users exempt from that policy.
        /// </summary>
        private List<MacPolicyCompiled> GetCompiledMacPolicies(ItemTypeInfo itemType, IReadOnlyCollection<MacPolicy> macPolicies)
        {
            return macPolicies.Select(m => new MacPolicyCompiled(_macPolicyLambdasCollector.CreateLambdaByMacPolicy(m, itemType), GetExemptUsersIds(m)))
            .ToList();
        }

        /// <summary>
        /// Picks this item's entry from each batch map; a null map or a missing item id leaves that
        /// part null, except the visibility identities, which fall back to an empty set so the item
        /// view gets a non-null set.
        /// </summary>
        private static ItemWithProperties CreateCurrentItem(string itemId,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> itemPropertiesByItemId,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> itemAttributesByItemId,
            IDictionary<string, IReadOnlyDictionary<string, bool>> xClassClassificationsByItemId,
            IDictionary<string, IReadOnlyDictionary<string, bool>> xPropertyDefinedByItemId,
            IDictionary<string, IReadOnlyDictionary<string, object>> xPropertiesByItemId,
            IDictionary<string, ISet<string>> userVisibilityIdentityIdsByItemId)
        {
            IReadOnlyDictionary<string, object> itemProperties = null;
            if (itemPropertiesByItemId is not null)
            {
                itemPropertiesByItemId.TryGetValue(itemId, out itemProperties);
            }

            IReadOnlyDictionary<string, object> itemAttributes = null;
            if (itemAttributesByItemId is not null)
            {
                itemAttributesByItemId.TryGetValue(itemId, out itemAttributes);
            }

            IReadOnlyDictionary<string, bool> xClassClassifications = null;
            if (xClassClassificationsByItemId is not null)
            {
                xClassClassificationsByItemId.TryGetValue(itemId, out xClassClassifications);
            }

            IReadOnlyDictionary<string, bool> xPropertyDefined = null;
            if (xPropertyDefinedByItemId is not null)
            {
                xPropertyDefinedByItemId.TryGetValue(itemId, out xPropertyDefined);
            }

            IReadOnlyDictionary<string, object> xProperties = null;
            if (xPropertiesByItemId is not null)
            {
                xPropertiesByItemId.TryGetValue(itemId, out xProperties);
            }

            ISet<string> userVisibilityIdentityIds = null;
            if (userVisibilityIdentityIdsByItemId is not null)
            {
                userVisibilityIdentityIdsByItemId.TryGetValue(itemId, out userVisibilityIdentityIds);
            }

            userVisibilityIdentityIds ??= new HashSet<string>();

            var mergedProperties = MergeItemPropertiesWithAttributes(itemProperties, itemAttributes);
            var currentItem = new ItemWithProperties(mergedProperties, xClassClassifications, xPropertyDefined, xProperties, userVisibilityIdentityIds);
            return currentItem;
        }

        /// <summary>
        /// Builds the user side of a policy evaluation from cached user data; users carry no
        /// visibility identities, so null goes where the item view gets a set.
        /// </summary>
        private ItemWithProperties CreateCurrentUser(string userId)
        {
            var user = _activeMacPoliciesWithUsersCache.GetMacCurrentUserById(userId);
            var currentUser = new ItemWithProperties(user.UserData, user.XClassClassifications, user.XPropertyDefinitions, user.XProperties, null);
            return currentUser;
        }

        /// <summary>
        /// Returns the non-null input unchanged when the other is null (null when both are),
        /// otherwise a new dictionary holding both. The key sets must not overlap, since
        /// ToDictionary throws ArgumentException on a duplicate key. Example: {a: 1} and {b: 2}
        /// give {a: 1, b: 2}.
        /// </summary>
        private static IReadOnlyDictionary<string, object> MergeItemPropertiesWithAttributes(IReadOnlyDictionary<string, object> itemProperties, IReadOnlyDictionary<string, object> itemAttributes)
        {
            if (itemProperties is null || itemAttributes is null)
            {
                return itemProperties ?? itemAttributes;
            }

            var result = itemProperties.Concat(itemAttributes).ToDictionary(p => p.Key, p => p.Value);

            return result;
        }

        /// <summary>
        /// Takes the distinct ids of the policy's exempt identities, expands each to its user ids
        /// through the identity cache, and returns the union. Example: I1 → {u1, u2} and I2 → {u2,
        /// u3} give {u1, u2, u3}.
        /// </summary>
        private HashSet<string> GetExemptUsersIds(MacPolicy macPolicy)
        {
            return macPolicy.ExemptIdentities.Select(x => x.Id)
                .ToHashSet()
                .SelectMany(exemptIdent => _userIdentityCache.GetUserIdsByIdentityId(exemptIdent, false))
                .ToHashSet();
        }

        /// <summary>
        /// Holds a policy's lambda with its exempt users so both are resolved once per
        /// HandleResultWithMacLogic call, not once per user.
        /// </summary>
        private readonly struct MacPolicyCompiled
        {
            private readonly Func<ItemWithProperties, ItemWithProperties, bool> _lambda;
            private readonly HashSet<string> _exemptUsersIds;

            public MacPolicyCompiled(Func<ItemWithProperties, ItemWithProperties, bool> lambda, HashSet<string> exemptUsersIds)
            {
                _lambda = lambda;
                _exemptUsersIds = exemptUsersIds;
            }

            /// <summary>
            /// The exemption check runs first and short-circuits, so the lambda is evaluated only
            /// for users not exempt from this policy.
            /// </summary>
            public bool HasAccess(string currentUserId, ItemWithProperties currentItem, ItemWithProperties currentUser)
            {
                return _exemptUsersIds.Contains(currentUserId) || _lambda(currentItem, currentUser);
            }
        }
    }
}
