/*
 * Base for collectors that run one scalar query against an ItemType's table. Subclasses supply the
 * statistic name and the SQL; Collect returns Absent when no table resolves, Ok with the first
 * column of the result, or Error with the exception type name.
 */
using System;
using System.Linq;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Base class of <see cref="IStatisticCollector"/> that collects statistics of <see cref="IItem"/>.
	/// </summary>
	internal abstract class ItemTypeStatisticCollector : IStatisticCollector
	{
		private readonly Lazy<string> _lazyItemTypeTableName;


		protected abstract string StatisticName { get; }
		protected StatisticCollectorOptions CollectorOptions { get; }
		protected string ItemTypeTableName => _lazyItemTypeTableName.Value;
		protected virtual bool CanCollect => !string.IsNullOrEmpty(ItemTypeTableName);


		internal ItemTypeStatisticCollector(StatisticCollectorOptions collectorOptions, string itemTypeName)
		{
			CollectorOptions = collectorOptions;
			// The lookup is deferred to the first use of ItemTypeTableName, so building the
			// collector tree runs no query; Lazy keeps the result, including a null.
			_lazyItemTypeTableName = new Lazy<string>(() => GetItemTypeTableName(itemTypeName));
		}


		public StatisticElement Collect(StatisticsContext context)
		{
			try
			{
				// Evaluating CanCollect triggers the lazy lookup inside the try, so a failing
				// metadata query becomes an Error element.
				if (!CanCollect)
				{
					return new ValueStatisticElement(StatisticName, StatisticElementStatus.Absent, null);
				}

				var (dbCommand, dbCommandParameterCollection) = GetDbCommand(context);
				var dataSet = CollectorOptions.InnDatabase.ExecuteSelectCommand(dbCommand, dbCommandParameterCollection);
				var statisticValue = dataSet.GetValue<object>(0);

				return new ValueStatisticElement(StatisticName, StatisticElementStatus.Ok, statisticValue);
			}
			catch (Exception exception)
			{
				return new ValueStatisticElement(StatisticName, StatisticElementStatus.Error, exception.GetType().FullName);
			}
		}


		protected abstract (string dbCommand, InnovatorDBCommandParameterCollection dbCommandParameterCollection) GetDbCommand(StatisticsContext context);

		protected string GetItemTypeTableName(string itemTypeName)
		{
			var allItemTypes = CollectorOptions.ItemTypeLoader.LoadItemTypeInfos();
			var itemType = allItemTypes.FirstOrDefault(itemType => itemType.Name.Equals(itemTypeName, StringComparison.Ordinal));

			// The name match is ordinal and case-sensitive; the instance_data value is quoted
			// before being placed in SQL.
			return itemType == null ? null : CollectorOptions.InnDatabase.QuoteName(itemType.InstanceData);
		}
	}
}
