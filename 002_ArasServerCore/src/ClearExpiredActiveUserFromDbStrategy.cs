/*
 * Deletes expired active-user records from the database through Connection, using the session
 * timeout. It runs on the background path for the Application segment under any invalidation
 * broker.
 */
using System;
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal class ClearExpiredActiveUserFromDbStrategy : CacheSynchronizationStrategy
    {
        /// <summary>
        /// Set from the session's Timeout when CacheSynchronization registers this strategy.
        /// </summary>
        public TimeSpan InnovatorSessionTimeOut { get; set; }

        public override void Synchronize()
        {
            ActiveUserInfo.RemoveExpiredUserInfo(Connection, InnovatorSessionTimeOut);
        }

        public override CacheSegmentType CacheSegmentType => CacheSegmentType.Application;
        public override bool RunInThread => true;

        public override CacheConfig.CacheInvalidationBrokerType? CacheInvalidationBrokerType => null;
    }
}
