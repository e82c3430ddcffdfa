/*
 * Counts distinct users who created or modified rows of an ItemType's table after the context's
 * last collection time, across all generations. The time is passed as a date parameter, and the
 * quoted table name is concatenated into the text.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of users that created or updated items since last report of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector : ItemTypeStatisticCollector
	{
		internal NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReportStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName) : base(
				collectorOptions,
				itemTypeName)
		{
		}


		protected override string StatisticName => "NumberOfUsersThatCreatedOrUpdatedItemsSinceLastReport";


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			// UNION removes duplicates, so a user who both created and modified rows counts once,
			// and COUNT(user_id) skips a NULL id.
			var dbCommand =
$@"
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

			var dbCommandParameterCollection = new InnovatorDBCommandParameterCollection();
			// Both comparisons are strict, so a row stamped exactly at LastCollectedOn is not
			// counted.
			dbCommandParameterCollection.Add("@last_collected_on", InnovatorDataType.date_, context.LastCollectedOn);

			return (dbCommand, dbCommandParameterCollection);
		}
	}
}
