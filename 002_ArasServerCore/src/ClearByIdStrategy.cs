/*
 * Strategy that evicts the one cache entry whose id the subclass supplies through Id.
 */
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal abstract class ClearByIdStrategy : CacheSynchronizationStrategy
    {
        public abstract string Id { get; }

        public override void Synchronize()
        {
            ItemCache.Remove(new[] { Id });
        }
    }
}
