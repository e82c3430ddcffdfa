/*
 * Removes cached ActiveUserInfo entries that the database reports as no longer valid. It runs on
 * the background path for the Application segment under any broker.
 */
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal class SynchronizeActiveUserInfoStrategy : CacheSynchronizationStrategy
    {
        public override void Synchronize()
        {
            // Reads the items cached under a fixed id; null means nothing is cached and there is
            // nothing to check.
            var items = ItemCache.GetItemsById("7FDF2CA0037F42B88DCA349C173C42C4");

            if (items == null)
            {
                return;
            }

            // Copies the items into an array sized by Count; GetInvalidIds checks them against
            // Connection and the returned ids are evicted.
            ActiveUserInfo[] usersInfo = new ActiveUserInfo[items.Count];
            items.CopyTo(usersInfo);

            ItemCache.Remove(ActiveUserInfo.GetInvalidIds(usersInfo, Connection));
        }

        public override CacheSegmentType CacheSegmentType => CacheSegmentType.Application;
        public override bool RunInThread => true;

        public override CacheConfig.CacheInvalidationBrokerType? CacheInvalidationBrokerType => null;
    }
}
