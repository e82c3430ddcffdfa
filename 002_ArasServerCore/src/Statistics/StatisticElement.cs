/*
 * Base node of the statistics tree: a name, used as the XML element name, and a mutable list of
 * extra properties that are written as attributes.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Statistics
{
    internal class StatisticElement
    {
        internal StatisticElement(string name)
        {
            this.Name = name;
            this.ExtraProperties = new List<StatisticProperty>();
        }

        internal string Name { get; }

        internal List<StatisticProperty> ExtraProperties { get; }
    }
}
