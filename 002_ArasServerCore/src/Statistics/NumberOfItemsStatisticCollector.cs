/*
 * Counts current-generation rows of an ItemType's table, under a statistic name the caller may
 * override.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of items of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfItemsStatisticCollector : ItemTypeStatisticCollector
	{
		internal NumberOfItemsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName, string statisticName = "NumberOfItems")
			: base(collectorOptions, itemTypeName)
		{
			StatisticName = statisticName;
		}


		protected override string StatisticName { get; }


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			// is_current = '1' limits the count to the latest generation of each item, whereas
			// NumberOfItemsGenerations covers all rows.
			var dbCommand =
@"
SELECT COUNT(id) as number_of_items
FROM [innovator]." + ItemTypeTableName + @" WITH (NOLOCK)
WHERE is_current = '1';";

			return (dbCommand, null);
		}
	}
}
