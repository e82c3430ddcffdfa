/*
 * Reports, for a fixed list of component names, whether each one is recorded in the VARIABLE table
 * and with which version. Collect builds one IN query from the list, turns the rows into a
 * name-to-value map, then emits one element per listed name in list order: Ok with name and
 * version when found, Absent with only the name otherwise. Any exception instead yields an Error
 * element for every name, carrying the exception type name.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that collects installed components and their versions.
	/// </summary>
	internal class ComponentsStatisticCollector : IStatisticCollector
	{
		private const string StatisticGroupName = "Components";
		private const string StatisticName = "Component";
		private const string StatisticNameProperty = "Name";
		private const string StatisticVersionProperty = "Version";

		private static readonly string[] ComponentNames = new[] {
			"Product Engineering", "Program Management", "Requirements Management", "Requirements Engineering",
			"Technical Documentation", "Quality Management System", "Process Quality Binding", "Manufacturing Process Planning",
			"Office Connector", "EPDM Connector", "Altium Connector", "Application Core", "Component Engineering",
		};


		private StatisticCollectorOptions CollectorOptions { get; }


		internal ComponentsStatisticCollector(StatisticCollectorOptions collectorOptions)
		{
			CollectorOptions = collectorOptions;
		}


		public StatisticElement Collect(StatisticsContext context)
		{
			try
			{
				// With names A and B the join gives "A', 'B", which the surrounding quotes turn
				// into ('A', 'B').
				var productNames = string.Join("', '", ComponentNames);
				var dbCommand =
@"
SELECT name, value
FROM [innovator].[VARIABLE] WITH (NOLOCK)
WHERE name in ('" + productNames + @"');";

				var dataSet = CollectorOptions.InnDatabase.ExecuteSelectCommand(dbCommand);

				return CreateAggregateStatisticElement(dataSet);
			}
			catch (Exception exception)
			{
				return CreateAggregateStatisticElement(exception);
			}
		}


		private static AggregateStatisticElement CreateAggregateStatisticElement(IInnovatorDataSet dataSet)
		{
			var components = GetComponents(dataSet);
			var products = new List<StatisticElement>();

			// Output order and count follow ComponentNames, not the row order returned by the
			// database.
			foreach (var productName in ComponentNames)
			{
				StatisticElement product;

				// The lookup uses the default comparer, so a stored name that differs only in case
				// counts as absent.
				if (components.TryGetValue(productName, out var productVersion))
				{
					product = new ValueStatisticElement(StatisticName, StatisticElementStatus.Ok, null);
					product.ExtraProperties.Add(new StatisticProperty(StatisticNameProperty, productName));
					product.ExtraProperties.Add(new StatisticProperty(StatisticVersionProperty, productVersion));
				}
				else
				{
					product = new ValueStatisticElement(StatisticName, StatisticElementStatus.Absent, null);
					product.ExtraProperties.Add(new StatisticProperty(StatisticNameProperty, productName));
				}

				products.Add(product);
			}


			return new AggregateStatisticElement(StatisticGroupName, products);
		}

		/// <summary>
		/// Each entry gets the same exception type name, and no version property is added.
		/// </summary>
		private static StatisticElement CreateAggregateStatisticElement(Exception exception)
		{
			var components = new List<StatisticElement>();

			foreach (var productName in ComponentNames)
			{
				var exceptionType = exception.GetType().FullName;
				var component = new ValueStatisticElement(StatisticName, StatisticElementStatus.Error, exceptionType);
				component.ExtraProperties.Add(new StatisticProperty(StatisticNameProperty, productName));

				components.Add(component);
			}

			return new AggregateStatisticElement(StatisticGroupName, components);
		}

		private static Dictionary<string, string> GetComponents(IInnovatorDataSet dataSet)
		{
			var components = new Dictionary<string, string>();

			// Rewinds before reading and moves exactly RowsNumber times, taking name and value
			// from each row.
			dataSet.MoveFirst();
			for (var i = 0; i < dataSet.RowsNumber; i++)
			{
				var name = dataSet.GetValue<string>("name");
				var version = dataSet.GetValue<string>("value");

				// Add throws on a repeated name, which Collect catches and reports as Error for
				// every component.
				components.Add(name, version);

				dataSet.MoveNext();
			}

			return components;
		}
	}
}
