/*
 * Maps a cache segment type to its item cache and its invalidation broker.
 */
using Aras.IOME;
using Aras.Server.Core.Constants;

namespace Aras.Server.Core
{
  internal interface ICacheManager
  {
    ItemCache GetCacheSegment(CacheSegmentType cacheSegmentType);

    ICacheInvalidationBroker GetCacheInvalidationBroker(CacheSegmentType cacheSegmentType);
  }
}
