/*
 * Reports the stored row count of the item type table from sysindexes, where indid below 2 selects
 * the heap or clustered index, so every generation is counted, not only current items.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfItemsGenerationsStatisticCollector : ItemTypeStatisticCollector
    {
        internal NumberOfItemsGenerationsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName)
            : base(collectorOptions, itemTypeName)
        { }

        protected override string StatisticName => "NumberOfItemsGenerations";

        protected override (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context) =>
            ($@"
SELECT rowcnt
FROM sysindexes WITH (NOLOCK)
WHERE id = OBJECT_ID('[innovator].{ItemTypeTableName}') AND indid < 2;", null);
    }
}
