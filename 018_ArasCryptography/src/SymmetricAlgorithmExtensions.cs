using System.Security.Cryptography;

namespace Aras.Cryptography
{
    internal static class SymmetricAlgorithmExtensions
    {
        /// <summary>
        /// Encrypts the whole buffer with the algorithm's current key and IV.
        /// </summary>
        internal static byte[] Encrypt(this SymmetricAlgorithm algorithm, byte[] data)
        {
            using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the data was not encrypted with this key and IV.
        /// </summary>
        internal static byte[] Decrypt(this SymmetricAlgorithm algorithm, byte[] data)
        {
            using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
