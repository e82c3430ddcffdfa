/*
 * Builds the fixed tree of statistic collectors under the name Statistics: a Users group with
 * total and active user counts, and an ItemTypes group holding one group each for Document, CAD
 * and Part. The whole tree is assembled in the constructor.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class RootStatisticCollector : AggregateStatisticCollector
    {
        private const string UserItemTypeName = "User";

        internal RootStatisticCollector(StatisticCollectorOptions statisticCollectorOptions)
            : base("Statistics")
        {
            AddCollector(CreateAllStatisticCollectorsForUsers(statisticCollectorOptions));
            // CAD and Part pass relationship type names, so their groups also count item-to-item
            // relationships; Document passes none and gets no relationship collector.
            AddCollector(
                new AggregateStatisticCollector("ItemTypes")
                    .AddCollector(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "Document"))
                    .AddCollector(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "CAD", "CAD Structure"))
                    .AddCollector(CreateAllStatisticCollectorsForItemType(statisticCollectorOptions, "Part", "Part BOM")));
        }

        /// <summary>
        /// Each group holds, in this order, the classification and item counts, the optional
        /// relationship count, the generation count and the users-since-last-report count.
        /// </summary>
        private static AggregateStatisticCollector CreateAllStatisticCollectorsForItemType(
            StatisticCollectorOptions statisticCollectorOptions,
            string itemTypeName,
            string itemToItemRelationshipTypeName = null)
        {
            var aggregateCollector = new AggregateStatisticCollector(itemTypeName)
                   .AddCollector(new NumberOfUsedClassificationsStatisticCollector(statisticCollectorOptions, itemTypeName))
                   .AddCollector(new NumberOfItemsStatisticCollector(statisticCollectorOptions, itemTypeName));
            // An empty name is skipped as well as null, so the relationship collector's own search
            // for a self-referencing type is never used from here.
            if (!string.IsNullOrEmpty(itemToItemRelationshipTypeName))
            {
                aggregateCollector = aggregateCollector
                   .AddCollector(new NumberOfItemToItemRelationshipsStatisticCollector(
                       statisticCollectorOptions, itemTypeName, itemToItemRelationshipTypeName));
            }

            return aggregateCollector.AddCollector(new NumberOfItemsGenerationsStatisticCollector(statisticCollectorOptions, itemTypeName))
                   .AddCollector(new NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(statisticCollectorOptions, itemTypeName));
        }

        private static AggregateStatisticCollector CreateAllStatisticCollectorsForUsers(StatisticCollectorOptions statisticCollectorOptions) =>
            new AggregateStatisticCollector("Users")
                .AddCollector(new NumberOfItemsStatisticCollector(statisticCollectorOptions, UserItemTypeName, "NumberOfUsers"))
                .AddCollector(new NumberOfActiveUsersStatisticCollector(statisticCollectorOptions));
    }
}
