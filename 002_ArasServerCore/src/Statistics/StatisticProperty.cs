/*
 * A name and value attached to a statistic element, written as an attribute unless the value is
 * null.
 */
namespace Aras.Server.Core.Statistics
{
    internal class StatisticProperty
    {
        internal StatisticProperty(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        internal string Name { get; }

        internal object Value { get; }
    }
}
