/*
 * Counts rows of an ItemType's table whose state equals a given value, across all generations,
 * since no is_current filter is applied.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects number of items of state of <see cref="IItem"/>.
	/// </summary>
	internal class NumberOfItemsInSpecifiedStateStatisticCollector : ItemTypeStatisticCollector
	{
		private readonly string _itemTypeState;


		internal NumberOfItemsInSpecifiedStateStatisticCollector(
			StatisticCollectorOptions collectorOptions, string itemTypeName, string itemTypeState) : base(collectorOptions, itemTypeName)
		{
			_itemTypeState = itemTypeState;
			// For state "Active" the statistic is named NumberOfItemsInActiveState.
			StatisticName = "NumberOfItemsIn" + _itemTypeState + "State";
		}


		/// <summary>
		/// Set once in the constructor, because the name embeds the state.
		/// </summary>
		protected override string StatisticName { get; }


		protected override (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context)
		{
			var dbCommand =
@"
SELECT COUNT(id) as number_of_items
FROM [innovator]." + ItemTypeTableName + @" WITH (NOLOCK)
WHERE [state] = @state;";

			var dbCommandParameterCollection = new InnovatorDBCommandParameterCollection();
			// The state goes in as a parameter, while the quoted table name is concatenated into
			// the text.
			dbCommandParameterCollection.Add("@state", InnovatorDataType.string_, _itemTypeState);

			return (dbCommand, dbCommandParameterCollection);
		}
	}
}
