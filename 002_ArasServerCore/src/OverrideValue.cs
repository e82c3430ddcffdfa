/*
 * Immutable pair of a value and a flag saying whether it is overridden; Clone builds a new
 * instance from the same flag and value.
 */
namespace Aras.Server.Core
{
    internal class OverrideValue<T>
    {
        internal bool IsOverridden { get; }
        internal T Value { get; }

        internal OverrideValue(bool isOverridden, T value)
        {
            IsOverridden = isOverridden;
            Value = value;
        }

        internal OverrideValue<T> Clone()
        {
            return new OverrideValue<T>(IsOverridden, Value);
        }
    }
}
