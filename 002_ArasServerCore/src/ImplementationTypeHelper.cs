/*
 * Converts between ImplementationType values and the lowercase strings "table", "polymorphic" and
 * "federated", in both directions, with matching names in each direction.
 */
namespace Aras.Server.Core
{
    using System;

    /// <summary>
    /// A helper providing conversions between a <c>string</c> and an <see cref="ImplementationType"/> value.
    /// </summary>
    internal static class ImplementationTypeHelper
    {
        internal static string ToString(ImplementationType value)
        {
            switch (value)
            {
                case ImplementationType.Table:
                    return "table";

                case ImplementationType.Polymorphic:
                    return "polymorphic";

                case ImplementationType.Federated:
                    return "federated";

                default:
                    // Any value other than the three named members, such as an undefined numeric
                    // cast, has no string form and throws.
                    throw new ArgumentOutOfRangeException(nameof(value));
            }
        }

        internal static ImplementationType ToEnum(string value)
        {
            // A null input throws ArgumentNullException, not the out-of-range exception used for
            // unknown text.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Comparisons are ordinal and case-sensitive, so "Table" or " table" fall through to
            // the final throw.
            if (string.Equals(value, "table", StringComparison.Ordinal))
            {
                return ImplementationType.Table;
            }

            if (string.Equals(value, "federated", StringComparison.Ordinal))
            {
                return ImplementationType.Federated;
            }

            if (string.Equals(value, "polymorphic", StringComparison.Ordinal))
            {
                return ImplementationType.Polymorphic;
            }

            throw new ArgumentOutOfRangeException(nameof(value));
        }
    }
}
