/*
 * A cache synchronization strategy with a fixed id. It targets the application cache segment, is
 * not run in a thread, and uses database-dependency invalidation.
 */
using static Aras.Server.Core.ConfigSections.CacheConfig;

namespace Aras.Server.Core
{
    internal class ClearActiveUserListStrategy : ClearByIdStrategy
    {
        public override string Id => "9D737E8E1F7F48B882CB1B1B1A773D62";

        public override CacheSegmentType CacheSegmentType => CacheSegmentType.Application;

        public override bool RunInThread => false;

        public override CacheInvalidationBrokerType? CacheInvalidationBrokerType => ConfigSections.CacheConfig.CacheInvalidationBrokerType.DatabaseDependency;
    }
}
