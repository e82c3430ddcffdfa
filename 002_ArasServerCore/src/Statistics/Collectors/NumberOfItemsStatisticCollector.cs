/*
 * Counts current-generation rows, those with is_current '1', of the item type table; the statistic
 * name defaults to NumberOfItems and can be replaced, as RootStatisticCollector does with
 * NumberOfUsers for User.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfItemsStatisticCollector : ItemTypeStatisticCollector
    {
        internal NumberOfItemsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName, string statisticName = "NumberOfItems")
            : base(collectorOptions, itemTypeName)
        {
            StatisticName = statisticName;
        }

        protected override string StatisticName { get; }

        protected override (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context) =>
            ($@"
SELECT COUNT(id) as number_of_items
FROM [innovator].{ItemTypeTableName} WITH (NOLOCK)
WHERE is_current = '1';", null);
    }
}
