/*
 * Wraps a dotted name as an immutable value compared by ordinal text, so "a.B" and "a.b" differ.
 * Strings convert to it implicitly.
 */
using System;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// A dotted name such as "MacPolicy.Collection.Contains". Two identifiers are equal when their
    /// texts are equal (ordinal).
    /// </summary>
    public readonly struct MultiPartIdentifier : IEquatable<MultiPartIdentifier>
    {
        private readonly string _value;

        public MultiPartIdentifier(string value)
        {
            _value = value ?? string.Empty;
        }

        public static implicit operator MultiPartIdentifier(string value) => new MultiPartIdentifier(value);

        public static explicit operator string(MultiPartIdentifier identifier) => identifier.ToString();

        public bool Equals(MultiPartIdentifier other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is MultiPartIdentifier other && Equals(other);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());

        /// <summary>
        /// A default struct has a null _value, which maps to empty here, so default, new
        /// MultiPartIdentifier(null) and "" are equal and hash alike.
        /// </summary>
        public override string ToString() => _value ?? string.Empty;
    }
}
