/*
 * One synchronization job: CacheSynchronization reads the abstract properties to pick segment,
 * thread mode and broker, then sets ItemCache and Connection before calling Synchronize.
 */
using Aras.Server.Core.ConfigSections;
using Aras.IOME;

namespace Aras.Server.Core
{
    internal abstract class CacheSynchronizationStrategy
    {
        public abstract CacheSegmentType CacheSegmentType { get; }

        public abstract bool RunInThread { get; }

        public abstract CacheConfig.CacheInvalidationBrokerType? CacheInvalidationBrokerType { get; }

        public ItemCache ItemCache { get; set; }

        public IInnovatorDatabase Connection { get; set; }

        public abstract void Synchronize();
    }
}
