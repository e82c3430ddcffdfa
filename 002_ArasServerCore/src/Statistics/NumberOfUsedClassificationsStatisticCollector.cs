/*
 * Counts the distinct classification values present in an ItemType's table, across all
 * generations.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of used classifications of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfUsedClassificationsStatisticCollector : ItemTypeStatisticCollector
	{
		internal NumberOfUsedClassificationsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName) : base(
				collectorOptions,
				itemTypeName)
		{
		}


		protected override string StatisticName => "NumberOfUsedClassifications";


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			// COUNT(DISTINCT) skips NULL, so unclassified rows add nothing, and an empty table
			// gives 0.
			var dbCommand =
@"
SELECT COUNT(DISTINCT classification)
FROM [innovator]." + ItemTypeTableName + @" WITH (NOLOCK);";

			return (dbCommand, null);
		}
	}
}
