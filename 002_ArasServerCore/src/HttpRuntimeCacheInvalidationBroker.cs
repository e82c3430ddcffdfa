/*
 * Abstract base for cache invalidation brokers. It fixes the cache manager and segment type at
 * construction and leaves invalidation by id list, full invalidation and the cache dependency
 * policy to subclasses.
 */
using System.Collections.Generic;
using System.Runtime.Caching;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal abstract class HttpRuntimeCacheInvalidationBroker : ICacheInvalidationBroker
    {
        protected HttpRuntimeCacheInvalidationBroker(
            ICacheManager cacheManager,
            CacheSegmentType cacheSegmentType)
        {
            this.CacheManager = cacheManager;
            this.CacheSegmentType = cacheSegmentType;
        }

        internal CacheSegmentType CacheSegmentType { get; }

        internal ICacheManager CacheManager { get; }

        public abstract void Invalidate(string typeName, List<string> idlist);

        public abstract void Invalidate();

        public abstract CacheItemPolicy GetCacheDependency();
    }
}
