using System;
using System.Security.Cryptography;

namespace Aras.Cryptography
{
    /// <summary>
    /// SHA-256 through the framework's own implementation.
    /// </summary>
    internal sealed class Sha256HashAlgorithm : HashAlgorithmBase
    {
        public override byte[] ComputeHash(byte[] buffer)
        {
            return SHA256.HashData(buffer);
        }

        /// <summary>
        /// The hash as 64 uppercase hex digits.
        /// </summary>
        public string ComputeHashString(byte[] buffer)
        {
            return Convert.ToHexString(ComputeHash(buffer));
        }
    }
}
