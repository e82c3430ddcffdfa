/*
 * Removes identity-list entries from the application cache segment once their last activity is
 * older than the configured cache expiration interval. Execute reads that interval from
 * GetConfigurationQuery on every run and computes a UTC cutoff from it. It then filters the cached
 * items by LastActivityTime and passes all matching identity list ids to ICache.ClearCachedItem in
 * a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList.ClearExpired
{
    class ClearExpiredCache
    {
        private readonly ICache _cache;
        private readonly GetConfigurationQuery _getConfigurationQuery;

        public ClearExpiredCache(GetConfigurationQuery getConfigurationQuery, ICache cache)
        {
            _getConfigurationQuery = getConfigurationQuery;
            _cache = cache;
        }

        public virtual void Execute()
        {
            var uuids = ExpiredIdentityLists();

            // Skips the cache call when nothing has expired, so an empty id list is never passed
            // on.
            if (uuids.Count > 0)
            {
                _cache.ClearCachedItem("IdentityListInfo", uuids);
            }
        }

        private List<string>  ExpiredIdentityLists()
        {
            // Example: with a 30-minute interval at 12:00 UTC the cutoff is 11:30, so an entry
            // last active at 11:29 is cleared.
            DateTime expirationTime = DateTime.UtcNow.Subtract(GetCacheExpirationInterval());

            return _cache.GetDatabaseCache(CacheSegmentType.Application).GetItemsById("F685F4A562294B98A5E377E4F7F5F7B2")
                .Cast<IdentityListInfoCacheable>()
                .Where(x => IsExpired(x, expirationTime))
                .Select(x => x.IdentityListId)
                .ToList();
        }

        private TimeSpan GetCacheExpirationInterval()
        {
            return _getConfigurationQuery.Ask(new Application.IdentityList.Configuration.Request()).CacheExpirationInterval;
        }

        private static bool IsExpired(IdentityListInfoCacheable x, DateTime expirationTime)
        {
            // The comparison is strict, so an entry whose LastActivityTime equals the cutoff is
            // kept until the next run.
            return x.LastActivityTime < expirationTime;
        }
    }
}
