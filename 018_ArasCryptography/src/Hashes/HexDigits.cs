using System;

namespace Aras.Cryptography.Hashes
{
    internal static class HexDigits
    {
        /// <summary>
        /// True when the value is exactly the given number of hex digits; null is never a hash.
        /// </summary>
        internal static bool Are(string value, int length)
        {
            return value != null && value.Length == length && value.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
        }
    }
}
