/*
 * Counts distinct users who modified or created a row of the item type table after the context's
 * LastCollectedOn; UNION removes duplicates, so a user who did both is counted once.
 */
namespace Aras.Server.Core.Statistics.Collectors
{
    class NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector : ItemTypeStatisticCollector
    {
        internal NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName)
            : base(collectorOptions, itemTypeName)
        { }

        protected override string StatisticName => "NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReport";

        protected override (string queryString, InnovatorDBCommandParameterCollection queryParameters) GetDbCommand(StatisticsContext context)
        {
            // A null user id survives the union as one row, but COUNT(user_id) does not count it.
            var queryString = $@"
SELECT COUNT(user_id)
FROM
(
	SELECT modified_by_id AS user_id
	FROM [innovator].{ItemTypeTableName} WITH(NOLOCK)
	WHERE [innovator].{ItemTypeTableName}.modified_on > @last_collected_on
	UNION
	SELECT created_by_id AS user_id
	FROM [innovator].{ItemTypeTableName} WITH(NOLOCK)
	WHERE [innovator].{ItemTypeTableName}.created_on > @last_collected_on
) AS users_that_created_or_updated_items;";

            var queryParameters = new InnovatorDBCommandParameterCollection();
            // The cutoff is passed as a date-typed parameter rather than written into the query
            // text.
            queryParameters.Add("@last_collected_on", InnovatorDataType.date_, context.LastCollectedOn);

            return (queryString, queryParameters);
        }
    }
}
