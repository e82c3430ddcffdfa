/*
 * Invalidation broker for a single server. Invalidating removes entries from the local cache and
 * drops a tracking object from MemoryCache.Default; no message reaches other servers.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Caching;

namespace Aras.Server.Core
{
    internal class DefaultCacheInvalidationBroker : CacheInvalidationBrokerBase
    {
        protected IDatabase Database;

        public DefaultCacheInvalidationBroker(ICacheManager cacheManager, CacheSegmentType cacheSegmentType, IDatabase database) : base(cacheManager, cacheSegmentType)
        {
            Database = database;
        }

        public override void Invalidate(string typeName, List<string> idlist)
        {
            RemoveFromCache(idlist);

            InvalidateTrackObject();
        }

        public override void Invalidate()
        {
            ClearCache();

            InvalidateTrackObject();
        }

        public override void EnsureInvalidationInitialized()
        {
            // This operation is not needed.
        }

        private void InvalidateTrackObject()
        {
            // The name combines segment and database, e.g. segment Metadata with database
            // "InnovatorDb" gives "trackObjectName_Metadata_InnovatorDb", so each segment and
            // database pair has its own tracker.
            var trackObjectName = string.Format(CultureInfo.InvariantCulture, "trackObjectName_{0}_{1}", CacheSegmentType, Database.DatabaseName);

            ObjectCache cache = MemoryCache.Default;
            cache.Remove(trackObjectName);
        }
    }
}
