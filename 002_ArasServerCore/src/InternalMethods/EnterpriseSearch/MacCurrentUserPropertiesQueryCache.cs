/*
 * Builds, caches and serves per-user MacCurrentUser data assembled from several injected queries.
 * GetMacCurrentUserById first uses the dictionary held on the instance, then the shared
 * EnterpriseSearchCache entry under a fixed key, and calls FillUserDataCollections only when both
 * are empty. That method runs under a static lock and checks the cache again. It then gathers the
 * active policy conditions, works out the properties and attributes they need, runs the
 * x-property, property and item-attribute queries, and merges the results per user id. It stores
 * the result as a read-only dictionary with a ten-minute sliding expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.Cache;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class MacCurrentUserPropertiesQueryCache : IMacCurrentUserPropertiesQueryCache
    {
        /// <summary>
        /// The lock is static, so every instance shares it and only one fill of the cache entry
        /// runs at a time.
        /// </summary>
        private static readonly object SyncPrim = new object();
        private readonly IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserPropertiesQuery;
        private readonly IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> _macCurrentUserItemAttributesQuery;
        private readonly IMacPolicyConditionProvider _macPolicyConditionProvider;
        private readonly IMacPolicyPropertiesCollector _macPolicyPropertiesCollector;
        private readonly IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> _xCurrentUserDataQuery;
        /// <summary>
        /// Per-instance copy of the cached dictionary. Once set, it is reused without checking the
        /// cache again, so expiry of the cache entry does not refresh it for this instance.
        /// </summary>
        private IReadOnlyDictionary<string, MacCurrentUser> _userDataCollection;
        private const string MacCurrentUserPropertiesQueryKey = "MacCurrentUserPropertiesQueryKey";
        private readonly CacheItemPolicy _policy;
        public MacCurrentUserPropertiesQueryCache(IQuery<MacCurrentUserPropertiesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserPropertiesQuery, IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>> macCurrentUserItemAttributesQuery, IMacPolicyConditionProvider macPolicyConditionProvider, IMacPolicyPropertiesCollector macPolicyPropertiesCollector, IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>> xCurrentUserDataQuery)
        {
            TimeSpan cachePeriod = TimeSpan.FromMinutes(10);

            _macCurrentUserPropertiesQuery = macCurrentUserPropertiesQuery;
            _macPolicyConditionProvider = macPolicyConditionProvider;
            _macPolicyPropertiesCollector = macPolicyPropertiesCollector;
            _macCurrentUserItemAttributesQuery = macCurrentUserItemAttributesQuery;
            _xCurrentUserDataQuery = xCurrentUserDataQuery;
            // With sliding expiration, the entry stays cached as long as it is read within each
            // ten-minute window.
            _policy = new CacheItemPolicy
            {
                SlidingExpiration = cachePeriod
            };
        }

        public MacCurrentUser GetMacCurrentUserById(string userId)
        {
            if (_userDataCollection == null)
            {
                _userDataCollection = (IReadOnlyDictionary<string, MacCurrentUser>) EnterpriseSearchCache.Cache.Get(MacCurrentUserPropertiesQueryKey);

                if (_userDataCollection == null)
                {
                    FillUserDataCollections();
                    // The dictionary is read from the cache again because the fill stores its
                    // result only there. If another thread filled the cache first, the check
                    // inside the lock skips the work and this read finds that thread's entry.
                    _userDataCollection = (IReadOnlyDictionary<string, MacCurrentUser>)EnterpriseSearchCache.Cache.Get(MacCurrentUserPropertiesQueryKey);
                }
            }

            // An unknown user id gives a new, empty MacCurrentUser rather than null.
            _userDataCollection.TryGetValue(userId, out MacCurrentUser result);
            return result ?? new MacCurrentUser();
        }

        private void FillUserDataCollections()
        {
            lock (SyncPrim)
            {
                // The cache is checked again inside the lock so that threads which were waiting do
                // not rerun the queries after the first thread stored the entry.
                if (EnterpriseSearchCache.Cache.Get(MacCurrentUserPropertiesQueryKey) == null)
                {
                    IEnumerable<MacCondition> macConditions =
                        _macPolicyConditionProvider.GetActiveMacPoliciesDiscoverAndGetConditions();

                    MacPropertiesContainer macProps =
                        _macPolicyPropertiesCollector.CollectUserProperties(macConditions);

                    XCurrentUserQueryContext xContext =
                        new XCurrentUserQueryContext(macProps.IsClassifiedByXClassConditions,
                            macProps.IsXPropertyDefinedConditions,
                            macProps.XProperties);

                    // This result becomes the base dictionary: users found here keep their
                    // x-property data and gain UserData below.
                    IDictionary<string, MacCurrentUser> xPropertiesData = _xCurrentUserDataQuery.Ask(xContext);

                    var macCurrentUserPropertiesQueryContext =
                        new MacCurrentUserPropertiesQueryContext(macProps.Properties);

                    IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> macCurrentUserProperties =
                        _macCurrentUserPropertiesQuery.Ask(macCurrentUserPropertiesQueryContext);

                    var macCurrentUserItemAttributesQueryContext =
                        new MacCurrentUserItemAttributesQueryContext(macProps.Attributes);

                    IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> macCurrentUserItemAttributes =
                        _macCurrentUserItemAttributesQuery.Ask(macCurrentUserItemAttributesQueryContext);

                    // Property rows and item-attribute rows are concatenated and grouped by user
                    // id. For example, user u with {a:1} in one and {b:2} in the other gets
                    // UserData {a:1, b:2}. If the same key appears in both for one user,
                    // ToDictionary throws.
                    foreach (
                        var groupedProperties in
                        macCurrentUserProperties.Concat(macCurrentUserItemAttributes).GroupBy(e => e.Key))
                    {
                        var propertyData = groupedProperties.SelectMany(keyValuePair => keyValuePair.Value)
                            .ToDictionary(valueValue => valueValue.Key, valueValue => valueValue.Value);

                        string userId = groupedProperties.Key;

                        // A user who has properties but no x-property entry is added with a new
                        // MacCurrentUser. Users found only in the x-property data are left as the
                        // query returned them.
                        if (!xPropertiesData.TryGetValue(userId, out MacCurrentUser incomingMacUserData))
                        {
                            incomingMacUserData = new MacCurrentUser();
                            xPropertiesData[userId] = incomingMacUserData;
                        }

                        incomingMacUserData.UserData = propertyData;
                    }

                    // The data is wrapped as read-only before caching. The wrapper reads through
                    // to xPropertiesData rather than copying it.
                    IReadOnlyDictionary<string, MacCurrentUser> result = new
                        System.Collections.ObjectModel.ReadOnlyDictionary<string, MacCurrentUser>(xPropertiesData);

                    EnterpriseSearchCache.Cache.Add(MacCurrentUserPropertiesQueryKey, result, _policy);
                }
            }
        }
    }
}
