/*
 * A leaf statistic with a status and an optional value; the serializer writes the status as an
 * attribute and a non-null value as the element's text.
 */
namespace Aras.Server.Core.Statistics
{
    internal class ValueStatisticElement : StatisticElement
    {
        internal ValueStatisticElement(
            string name,
            StatisticElementStatus status,
            object value)
            : base(name)
        {
            this.Status = status;
            this.Value = value;
        }

        internal StatisticElementStatus Status { get; }

        internal object Value { get; }
    }
}
