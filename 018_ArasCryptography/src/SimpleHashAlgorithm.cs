using System.Security.Cryptography;

namespace Aras.Cryptography
{
    /// <summary>
    /// SHA-1 through the framework's own implementation; used where a short digest of plain text
    /// is compared with a stored one.
    /// </summary>
    internal sealed class SimpleHashAlgorithm : HashAlgorithmBase
    {
        public override byte[] ComputeHash(byte[] buffer)
        {
            return SHA1.HashData(buffer);
        }
    }
}
