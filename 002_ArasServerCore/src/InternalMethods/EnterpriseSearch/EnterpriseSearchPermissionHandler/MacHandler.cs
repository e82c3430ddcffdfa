/*
 * Narrows search permission results to the users that every active MAC policy of an item type
 * allows to see each item. HandleResultWithMacLogic first loads, in batches for all result item
 * IDs, the item X-class classifications, X-property-defined flags and metadata X-properties, then
 * compiles each active policy into a lambda plus a set of exempt user IDs. For each item it
 * expands every user record to concrete user IDs, evaluates each user once per item against all
 * compiled policies, and rewrites the record: users are dropped from or added to its explicit user
 * list, and identity-based records become explicit lists unless the whole World identity
 * qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty;
using Aras.Server.Core.EnterpriseSearch;
using Aras.QueryBuilder;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
    internal class MacHandler : IMacHandler
    {
        private readonly IMacCurrentUserPropertiesQueryCache _currentUserPropertiesCache;
        private readonly IUserIdentityCache _userIdentityCache;
        private readonly IMacPolicyLambdasCollector _macPolicyLambdasCollector;
        private readonly IFetchXClassClassifications _fetchXClassClassifications;
        private readonly Mac.XDefined.IFetchXPropertyDefined _fetchXPropertyDefined;
        private readonly IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>> _fetchXPropertiesByItemId;
        private readonly IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>> _sqlFindActiveMacPoliciesQuery;

        public MacHandler(IMacCurrentUserPropertiesQueryCache currentUserPropertiesCache,
            IUserIdentityCache userIdentityCache,
            IMacPolicyLambdasCollector macPolicyLambdasCollector,
            IFetchXClassClassifications fetchXClassClassifications,
            Mac.XDefined.IFetchXPropertyDefined fetchXPropertyDefined,
            IQuery<XPropertiesByItemIdQueryContext,
                IDictionary<string, IReadOnlyDictionary<string, object>>> fetchXPropertiesByItemId,
            IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext,
                IReadOnlyCollection<MacPolicy>> sqlFindActiveMacPoliciesQuery)
        {
            _currentUserPropertiesCache = currentUserPropertiesCache;
            _userIdentityCache = userIdentityCache;
            _macPolicyLambdasCollector = macPolicyLambdasCollector;
            _fetchXClassClassifications = fetchXClassClassifications;
            _fetchXPropertyDefined = fetchXPropertyDefined;
            _fetchXPropertiesByItemId = fetchXPropertiesByItemId;
            _sqlFindActiveMacPoliciesQuery = sqlFindActiveMacPoliciesQuery;
        }

        public void HandleResultWithMacLogic(ItemTypeInfo itemType,
            SortedDictionary<string, ItemPropertiesWithPermissions> result,
            IReadOnlyCollection<MethodCallExpression> isClassifiedByClassMethodCallExpressions,
            IReadOnlyCollection<MethodCallExpression> isXPropertyDefinedMethodCallExpressions,
            IEnumerable<AllowedXProperty> metadataXProperties)
        {
            // Fetched up front for all items so the per-item loop does only dictionary lookups
            // instead of queries.
            var xClassClassificationsByItems = _fetchXClassClassifications.FetchXClassClassificationsByItemId(result.Keys, isClassifiedByClassMethodCallExpressions, itemType);
            var xPropertyDefinedByItems = _fetchXPropertyDefined.FetchXPropertyDefinedByItemId(result.Keys, isXPropertyDefinedMethodCallExpressions, itemType);
            var metadataXPropertiesByItems = _fetchXPropertiesByItemId.Ask(new XPropertiesByItemIdQueryContext(result.Keys, metadataXProperties, itemType));

            // Used below to detect that every user of the World identity passed.
            var worldUsersCount = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World).Count;
            // Policies are compiled once per call and reused for all items and users.
            var allActiveMacPoliciesWithDiscoverAndGetConditions = _sqlFindActiveMacPoliciesQuery
                .Ask(new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext(itemType.Id))
                .Select(m => new MacPolicyCompiled(_macPolicyLambdasCollector.CreateLambdaByMacPolicy(m, itemType), GetExemptUsersIds(m)))
                .ToList();

            foreach (KeyValuePair<string, ItemPropertiesWithPermissions> itemProperties in result)
            {
                // With no conditions of a kind the fetches return empty maps, so the per-item
                // value is null instead of an indexer lookup; otherwise each item ID must be
                // present in the fetched map or the indexer throws.
                var xClassClassificationsByCurrentItem = isClassifiedByClassMethodCallExpressions.Count == 0 ? null : xClassClassificationsByItems[itemProperties.Key];
                var xPropertyDefinedByCurrentItem = isXPropertyDefinedMethodCallExpressions.Count == 0 ? null : xPropertyDefinedByItems[itemProperties.Key];
                var metadataXPropertyByCurrentItem = metadataXProperties.Any() ? metadataXPropertiesByItems[itemProperties.Key] : null;

                var currentItem = new ItemWithProperties(itemProperties.Value.ItemProperties, xClassClassificationsByCurrentItem, xPropertyDefinedByCurrentItem, metadataXPropertyByCurrentItem, itemProperties.Value.HasUserVisibilitiesIdentityIds);

                // Caches each user's decision for this item, so a user reached through several
                // records is evaluated only once.
                Dictionary<string, bool> accessResultForCurrentItem = new Dictionary<string, bool>();

                foreach (var userRecord in itemProperties.Value.UserRecords)
                {
                    ISet<string> userIds;
                    if (userRecord.IdentityId != null)
                    {
                        userIds = _userIdentityCache.GetUserIdsByIdentityId(userRecord.IdentityId);
                    }
                    else
                    {
                        // Working on a copy lets the loop below remove entries from UserIds while
                        // iterating.
                        userIds = userRecord.UserIds.ToHashSet();
                    }

                    foreach (var userId in userIds)
                    {
                        ItemWithProperties currentUser;

                        if (!accessResultForCurrentItem.TryGetValue(userId, out var hasAccessStatusForCurrentUserAndCurrentItem))
                        {
                            var currentUserProperties = _currentUserPropertiesCache.GetMacCurrentUserById(userId);
                            // The user side of a policy is built from cached user data, X-class
                            // classifications, X-property definitions and X-properties; it carries
                            // no visibility identity IDs.
                            currentUser = new ItemWithProperties(currentUserProperties.UserData, currentUserProperties.XClassClassifications, currentUserProperties.XPropertyDefinitions, currentUserProperties.XProperties, null);

                            // All over an empty list is true, so with no active policies every
                            // user keeps access; otherwise one denying policy is enough to deny.
                            hasAccessStatusForCurrentUserAndCurrentItem = allActiveMacPoliciesWithDiscoverAndGetConditions.All(mpc => mpc.HasAccess(userId, currentItem, currentUser));
                            accessResultForCurrentItem.Add(userId, hasAccessStatusForCurrentUserAndCurrentItem);
                        }

                        // Explicit user lists lose denied users, while identity records collect
                        // allowed users into UserIds so the identity can be replaced below.
                        if (userRecord.IdentityId == null && hasAccessStatusForCurrentUserAndCurrentItem == false)
                        {
                            userRecord.UserIds.Remove(userId);
                        }

                        if (userRecord.IdentityId != null && hasAccessStatusForCurrentUserAndCurrentItem == true)
                        {
                            userRecord.UserIds.Add(userId);
                        }
                    }

                    // Example: World has 3 users; if UserIds ends with 3 entries they are cleared
                    // and the record stays the World identity, otherwise IdentityId becomes null
                    // and the record is the explicit list. Any other identity is converted to an
                    // explicit list.
                    if (userRecord.IdentityId == SysIdentities.World && userRecord.UserIds.Count == worldUsersCount)
                    {
                        userRecord.UserIds.Clear();
                    }
                    else
                    {
                        userRecord.IdentityId = null;
                    }
                }
            }
        }

        /// <summary>
        /// Expands every exempt identity to its users and unions them; repeated identities are
        /// collapsed before the lookups.
        /// </summary>
        private HashSet<string> GetExemptUsersIds(MacPolicy macPolicy)
        {
            return macPolicy.ExemptIdentities.Select(x => x.Id).ToHashSet().SelectMany(exemptIdent => _userIdentityCache.GetUserIdsByIdentityId(exemptIdent)).ToHashSet();
        }

        /// <summary>
        /// Pairs a compiled policy predicate over item and user with the users exempt from that
        /// policy.
        /// </summary>
        private struct MacPolicyCompiled
        {
            private readonly Func<ItemWithProperties, ItemWithProperties, bool> _lambda;

            private readonly HashSet<string> _exemptUsersIds;

            public MacPolicyCompiled(Func<ItemWithProperties, ItemWithProperties, bool> lambda, HashSet<string> exemptUsersIds)
            {
                _lambda = lambda;
                _exemptUsersIds = exemptUsersIds;
            }

            public bool HasAccess(string currentUserId, ItemWithProperties currentItem, ItemWithProperties currentUser)
            {
                // Exempt users are granted without running the lambda.
                return _exemptUsersIds.Contains(currentUserId) || _lambda(currentItem, currentUser);
            }
        }
    }
}
