namespace Aras.Cryptography.Hashes
{
    internal static class Md5
    {
        /// <summary>
        /// True for the 32 hex digits (either case) an MD5 hash is written as.
        /// </summary>
        internal static bool IsHash(string value) => HexDigits.Are(value, 32);
    }
}
