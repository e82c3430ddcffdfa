/*
 * Reports the row count of an ItemType's whole table, every generation included, read from SQL
 * Server index metadata instead of by counting rows.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of items generations of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfItemsGenerationsStatisticCollector : ItemTypeStatisticCollector
	{
		internal NumberOfItemsGenerationsStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName) : base(
				collectorOptions,
				itemTypeName)
		{
		}


		protected override string StatisticName => "NumberOfItemsGenerations";


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			// indid 0 is the heap and 1 the clustered index, so exactly one of them supplies
			// rowcnt for the table.
			var dbCommand =
@"
SELECT rowcnt
FROM sysindexes WITH (NOLOCK)
WHERE id = OBJECT_ID('[innovator]." + ItemTypeTableName + @"') AND indid < 2;";

			return (dbCommand, null);
		}
	}
}
