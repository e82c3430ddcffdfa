/*
 * Invalidates one cache segment through the cache manager, either by removing a list of ids or by
 * clearing the whole segment. After either kind of invalidation it also removes a tracking entry
 * from MemoryCache.Default that is keyed by segment type and database name. GetCacheDependency
 * returns null, so no expiration policy comes from this broker.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Caching;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class BaseHttpRuntimeCacheInvalidationBroker : HttpRuntimeCacheInvalidationBroker
    {
        public BaseHttpRuntimeCacheInvalidationBroker(
            ICacheManager cacheManager,
            CacheSegmentType cacheSegmentType,
            IDatabase database) : base(cacheManager, cacheSegmentType)
        {
            Database = database;
        }

        protected IDatabase Database;

        protected void RemoveFromCache(string typeName, List<string> idlist)
        {
            this.CacheManager.GetCacheSegment(this.CacheSegmentType).Remove(idlist.ToArray());
        }

        protected void ClearCache()
        {
            this.CacheManager.GetCacheSegment(this.CacheSegmentType).Clear();
        }

        /// <summary>
        /// The segment removal runs before the tracking entry is dropped.
        /// </summary>
        public override void Invalidate(string typeName, List<string> idlist)
        {
            RemoveFromCache(typeName, idlist);
            InvalidateTrackObject();
        }

        public override void Invalidate()
        {
            ClearCache();
            InvalidateTrackObject();
        }

        public override CacheItemPolicy GetCacheDependency()
        {
            return null;
        }

        /// <summary>
        /// Builds a key such as "trackObjectName_{segment}_{database}" using the invariant culture.
        /// Removing this key only affects MemoryCache.Default, not the cache manager's segment.
        /// </summary>
        private void InvalidateTrackObject()
        {
            string cacheKeyName = string.Format(
                CultureInfo.InvariantCulture,
                "trackObjectName_{0}_{1}",
                this.CacheSegmentType,
                Database.DatabaseName);
            MemoryCache.Default.Remove(cacheKeyName);
        }
    }
}
