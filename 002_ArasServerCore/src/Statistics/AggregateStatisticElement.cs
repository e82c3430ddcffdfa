/*
 * A named statistic grouping child elements, which the serializer nests inside it; the sequence is
 * copied into a list once, at construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Statistics
{
    internal class AggregateStatisticElement : StatisticElement
    {
        internal AggregateStatisticElement(string name, IEnumerable<StatisticElement> statisticElements)
            : base(name)
        {
            this.StatisticElements = statisticElements.ToList();
        }

        internal IReadOnlyCollection<StatisticElement> StatisticElements { get; }
    }
}
