/*
 * Turns a statistic element tree into XML text by recursion: each element becomes an XML element
 * of the same name, extra properties become attributes, aggregates nest their children, and value
 * elements carry a Status attribute and their value as text.
 */
using System;
using System.Xml.Linq;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// The statistic serializer that is used to serialize a statistic element into an <see cref="string"/> (XML).
    /// </summary>
    internal class XmlStatisticSerializer : IStatisticSerializer
    {
        /// <inheritdoc/>
        public string Serialize(StatisticElement statisticElement)
        {
            return SerializeStatisticElement(statisticElement).ToString();
        }

        private static XElement SerializeStatisticElement(StatisticElement statisticElement)
        {
            var xElement = new XElement(statisticElement.Name);

            foreach (var statisticProperty in statisticElement.ExtraProperties)
            {
                if (statisticProperty.Value != null)
                {
                    // Properties with null values are left out; two properties with the same name
                    // make XElement.Add throw.
                    xElement.Add(new XAttribute(statisticProperty.Name, statisticProperty.Value));
                }
            }

            if (statisticElement is AggregateStatisticElement aggregateStatisticElement)
            {
                foreach (var element in aggregateStatisticElement.StatisticElements)
                {
                    xElement.Add(SerializeStatisticElement(element));
                }

                return xElement;
            }

            if (statisticElement is ValueStatisticElement valueStatisticElement)
            {
                // SetAttributeValue replaces rather than adds, so an extra property named Status
                // is overwritten by the element's status.
                xElement.SetAttributeValue("Status", valueStatisticElement.Status);

                if (valueStatisticElement.Value != null)
                {
                    xElement.SetValue(valueStatisticElement.Value);
                }

                return xElement;
            }

            // A plain StatisticElement, or any subclass other than the two above, cannot be
            // written and fails here.
            throw new NotSupportedException(FormattableString.Invariant($"Statistic element {statisticElement.GetType().FullName} is not supported."));
        }
    }
}
