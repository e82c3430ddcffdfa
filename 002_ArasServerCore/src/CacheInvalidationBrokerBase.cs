/*
 * Base class for invalidation brokers bound to one cache segment. Subclasses decide when to
 * invalidate and then call RemoveFromCache or ClearCache. Both helpers look up the segment's
 * ItemCache through the ICacheManager on every call.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal abstract class CacheInvalidationBrokerBase : ICacheInvalidationBroker
    {
        protected CacheInvalidationBrokerBase(ICacheManager cacheManager, CacheSegmentType cacheSegmentType)
        {
            this.CacheManager = cacheManager;
            this.CacheSegmentType = cacheSegmentType;
        }

        internal CacheSegmentType CacheSegmentType { get; }

        internal ICacheManager CacheManager { get; }

        public abstract void Invalidate(string typeName, List<string> idlist);

        public abstract void Invalidate();

        public abstract void EnsureInvalidationInitialized();

        /// <summary>
        /// The ids are handed to the segment's Remove as an array built from the list.
        /// </summary>
        protected void RemoveFromCache(List<string> idlist)
        {
            this.CacheManager.GetCacheSegment(this.CacheSegmentType).Remove(idlist.ToArray());
        }

        protected void ClearCache()
        {
            this.CacheManager.GetCacheSegment(this.CacheSegmentType).Clear();
        }
    }
}
