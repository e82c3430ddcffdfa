/*
 * Bundles the database and an item type loader; StatisticCollectorInvoker puts an instance ahead
 * of the constructor arguments of the collectors it creates.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Statistics
{
    internal class StatisticCollectorOptions
    {
        internal StatisticCollectorOptions(
            IInnovatorDatabase innDatabase, 
            IItemTypeLoader itemTypeLoader)
        {
            this.InnDatabase = innDatabase;
            this.ItemTypeLoader = itemTypeLoader;
        }

        internal IInnovatorDatabase InnDatabase { get; }

        internal IItemTypeLoader ItemTypeLoader { get; }
    }
}
