/*
 * Counts distinct classification values over all rows of the item type table, every generation
 * included; COUNT DISTINCT skips null classifications.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfUsedClassificationsStatisticCollector : ItemTypeStatisticCollector
    {
        internal NumberOfUsedClassificationsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName)
            : base(collectorOptions, itemTypeName)
        { }

        protected override string StatisticName => "NumberOfUsedClassifications";

        protected override (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context) =>
            ($@"
SELECT COUNT(DISTINCT classification)
FROM [innovator].{ItemTypeTableName} WITH (NOLOCK);", null);
    }
}
