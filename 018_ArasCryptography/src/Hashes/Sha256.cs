namespace Aras.Cryptography.Hashes
{
    internal static class Sha256
    {
        /// <summary>
        /// True for the 64 hex digits (either case) a SHA-256 hash is written as.
        /// </summary>
        internal static bool IsHash(string value) => HexDigits.Are(value, 64);
    }
}
