/*
 * Gives string names for MD5 and SHA-256, for use where a hash algorithm is chosen by name.
 */
namespace Aras.Server.Core
{
    internal static class HashAlgorithmName
    {
        internal const string Md5 = "MD5";
        internal const string Sha256 = "SHA256";
    }
}
