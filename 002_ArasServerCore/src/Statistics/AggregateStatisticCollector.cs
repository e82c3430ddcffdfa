/*
 * Combines the results of child collectors under one named aggregate element, and lets callers
 * build nested trees by chaining AddCollectors, which appends to the list and returns the same
 * instance.
 */
using System.Linq;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IStatisticCollector"/> that aggregates other collectors results into aggregate statistic element.
	/// </summary>
	internal class AggregateStatisticCollector : IStatisticCollector
	{
		private readonly string _name;
		private readonly System.Collections.Generic.List<IStatisticCollector> _collectors;


		internal AggregateStatisticCollector(string name) : this(name, new IStatisticCollector[0])
		{
		}

		internal AggregateStatisticCollector(string name, params IStatisticCollector[] collectors)
		{
			_name = name;
			_collectors = collectors.ToList();
		}


		public AggregateStatisticCollector AddCollectors(params IStatisticCollector[] collector)
		{
			_collectors.AddRange(collector);

			return this;
		}

		public StatisticElement Collect(StatisticsContext context)
		{
			// Select is deferred, so the children run only when the returned element enumerates
			// the sequence, and they run again on each further enumeration.
			var statisticElements = _collectors.Select(collector => collector.Collect(context));

			return new AggregateStatisticElement(_name, statisticElements);
		}
	}
}
