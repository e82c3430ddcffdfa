/*
 * Builds, shares and reads a snapshot of the active mandatory access control policies that have
 * discover and get conditions, together with the per-user data those conditions need. The first
 * public call on an instance looks for the snapshot in the shared EnterpriseSearchCache under a
 * fixed key. If it is absent, the call builds it under a process-wide lock, and the instance then
 * keeps the reference in a field. Building runs the policy query, collects the user properties and
 * item attributes the conditions refer to, asks three user queries, and merges their results into
 * one MacCurrentUser per user id. The cache entry expires after ten minutes without access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Caching;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class MacInEsCache : IMacInEsCache
    {
        private readonly IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserPropertiesQuery;
        private readonly IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserItemAttributesQuery;
        private readonly IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>> _sqlFindActiveMacPoliciesQuery;
        private readonly IMacPolicyPropertiesCollector _macPolicyPropertiesCollector;
        private readonly IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> _xCurrentUserDataQuery;
        /// <summary>
        /// Per-instance memo of the snapshot. Once set it is never refreshed, so an instance keeps
        /// using it even after the shared cache entry has expired.
        /// </summary>
        private MacPoliciesAndCurrentUsers _macPoliciesAndCurrentUsers;
        const string MacInEsCacheKey = "MacInEsCacheKey";
        private readonly CacheItemPolicy _policy;

        public MacInEsCache(IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserPropertiesQuery,
            IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserItemAttributesQuery,
            IQuery<FindActiveMacPoliciesWithDiscoverAndGetConditionsContext, IReadOnlyCollection<MacPolicy>> sqlFindActiveMacPoliciesQuery, 
            IMacPolicyPropertiesCollector macPolicyPropertiesCollector,
            IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> xCurrentUserDataQuery)
        {
            // 600 seconds, used as a sliding expiration: the cache entry lives as long as it is
            // read at least once every ten minutes.
            const int cacheExpirationTimeInSeconds = 10 * 60;

            _macCurrentUserPropertiesQuery = macCurrentUserPropertiesQuery;
            _sqlFindActiveMacPoliciesQuery = sqlFindActiveMacPoliciesQuery;
            _macPolicyPropertiesCollector = macPolicyPropertiesCollector;
            _macCurrentUserItemAttributesQuery = macCurrentUserItemAttributesQuery;
            _xCurrentUserDataQuery = xCurrentUserDataQuery;

            _policy = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromSeconds(cacheExpirationTimeInSeconds)
            };
        }

        public MacCurrentUser GetMacCurrentUserById(string userId)
        {
            FillMacPoliciesAndCurrentUsers();

            MacCurrentUser macCurrentUser;
            // Users absent from the snapshot get a fresh empty MacCurrentUser rather than null, so
            // callers need no null check. For a known user, the returned object is the shared
            // cached instance.
            _macPoliciesAndCurrentUsers.MacCurrentUserByUserId.TryGetValue(userId, out macCurrentUser);
            return macCurrentUser ?? new MacCurrentUser();
        }

        private IReadOnlyCollection<MacPolicy> GetActiveMacPoliciesHavingDiscoverAndGetConditions()
		{
            FindActiveMacPoliciesWithDiscoverAndGetConditionsContext context = new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext();
            return _sqlFindActiveMacPoliciesQuery.Ask(context);
		}

        public IReadOnlyCollection<MacPolicy> GetActiveMacPoliciesHavingCanGetAndCanDiscover(string itemTypeId)
        {
            FillMacPoliciesAndCurrentUsers();
            // Keeps only policies whose AppliedTo list contains the given item type id. A new list
            // is built on every call, so an unknown id yields an empty list.
            return _macPoliciesAndCurrentUsers.ActiveMacPolicyHavingCanGetAndCanDiscover.Where(mp => mp.AppliedTo.Any(c => c.Id == itemTypeId)).ToList();
        }

        private void FillMacPoliciesAndCurrentUsers()
        {
            // Three-level lookup: the instance field first, then the shared cache, then a locked
            // build followed by a second read of the cache.
            if (_macPoliciesAndCurrentUsers != null)
                return;

            _macPoliciesAndCurrentUsers = (MacPoliciesAndCurrentUsers) EnterpriseSearchCache.Cache.Get(MacInEsCacheKey);
            if (_macPoliciesAndCurrentUsers != null)
                return;

            FillMacPoliciesAndCurrentUsersToEsCache();

            _macPoliciesAndCurrentUsers = (MacPoliciesAndCurrentUsers)EnterpriseSearchCache.Cache.Get(MacInEsCacheKey);
        }

        /// <summary>
        /// Static, so only one build runs at a time across all instances in the process.
        /// </summary>
        private static readonly object SyncPrim = new object();
        void FillMacPoliciesAndCurrentUsersToEsCache()
        {
            lock (SyncPrim)
            {
                // Rechecked inside the lock because another thread may have built and added the
                // entry while this one waited.
                if (EnterpriseSearchCache.Cache.Get(MacInEsCacheKey) != null)
                    return;

                IReadOnlyCollection<MacPolicy> activeMacPolicies = GetActiveMacPoliciesHavingDiscoverAndGetConditions();
                // Conditions are deduplicated across policies before their properties are
                // collected, so a property used by several policies is queried once.
                IEnumerable<MacCondition> conditions = activeMacPolicies.GetDistinctCanDiscoverAndCanGetConditions();
                MacPropertiesContainer macPropertiesContainer = _macPolicyPropertiesCollector.CollectUserProperties(conditions);
                XCurrentUserQueryContext xCurrentUserQueryContext = new XCurrentUserQueryContext(macPropertiesContainer.IsClassifiedByXClassConditions, macPropertiesContainer.IsXPropertyDefinedConditions, macPropertiesContainer.XProperties);
                // This dictionary is changed in place by the merge loop below and then wrapped as
                // the cached user map.
                IDictionary<string, MacCurrentUser> usersById = _xCurrentUserDataQuery.Ask(xCurrentUserQueryContext);

                MacCurrentUserPropertiesQueryContext macCurrentUserPropertiesQueryContext = new MacCurrentUserPropertiesQueryContext(macPropertiesContainer.Properties);
                IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> propertiesByUserId = _macCurrentUserPropertiesQuery.Ask(macCurrentUserPropertiesQueryContext);

                MacCurrentUserItemAttributesQueryContext macCurrentUserItemAttributesQueryContext = new MacCurrentUserItemAttributesQueryContext(macPropertiesContainer.Attributes);
                IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> itemAttributesByUserId = _macCurrentUserItemAttributesQuery.Ask(macCurrentUserItemAttributesQueryContext);

                // Concatenating both per-user results and grouping by user id merges them: a user
                // with properties {p:1} and attributes {a:2} gets UserData {p:1, a:2}.
                // ToDictionary throws ArgumentException if the same key appears in both sources
                // for one user.
                foreach (var userIdGrouping in propertiesByUserId.Concat(itemAttributesByUserId).GroupBy(e => e.Key))
                {
                    var userData = userIdGrouping.SelectMany(keyValuePair => keyValuePair.Value)
                        .ToDictionary(valueValue => valueValue.Key, valueValue => valueValue.Value);

                    string userId = userIdGrouping.Key;
                    // Users found only by the property or attribute queries get a new
                    // MacCurrentUser. Users returned only by the X current user query keep
                    // whatever UserData that query gave them.
                    if (!usersById.TryGetValue(userId, out var mci))
                    {
                        mci = new MacCurrentUser();
                        usersById[userId] = mci;
                    }

                    mci.UserData = userData;
                }

                MacPoliciesAndCurrentUsers macPoliciesAndCurrentUsers = new MacPoliciesAndCurrentUsers(new ReadOnlyDictionary<string, MacCurrentUser>(usersById), activeMacPolicies);
                // ObjectCache.Add does not overwrite an existing entry; the recheck above makes
                // this the first insert under the key.
                EnterpriseSearchCache.Cache.Add(MacInEsCacheKey, macPoliciesAndCurrentUsers, _policy);
            }
        }
    }
}
