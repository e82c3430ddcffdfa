/*
 * A cache synchronization strategy for the metadata segment. It clears the entire item cache when
 * synchronized, is not run in a thread, and uses the default invalidation broker.
 */
using static Aras.Server.Core.ConfigSections.CacheConfig;

namespace Aras.Server.Core
{
    internal class ClearItemCacheStrategy : CacheSynchronizationStrategy
    {
        public override bool RunInThread => false;

        public override CacheSegmentType CacheSegmentType => CacheSegmentType.Metadata;

        public override void Synchronize()
        {
            ItemCache.Clear();
        }

        public override CacheInvalidationBrokerType? CacheInvalidationBrokerType => ConfigSections.CacheConfig.CacheInvalidationBrokerType.Default;
    }
}
