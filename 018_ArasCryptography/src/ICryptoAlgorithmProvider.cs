using System.Security.Cryptography;

namespace Aras.Cryptography
{
    /// <summary>
    /// Creates the encryption algorithms of the server: a symmetric one for data and RSA for
    /// wrapping keys and checking signatures.
    /// </summary>
    internal interface ICryptoAlgorithmProvider
    {
        /// <summary>
        /// A new algorithm with a freshly generated key and IV.
        /// </summary>
        SymmetricAlgorithm CreateSymmetricAlgorithm();

        SymmetricAlgorithm CreateSymmetricAlgorithm(byte[] key, byte[] iv);

        RSACryptoAlgorithm CreateAsymmetricAlgorithm(RSAParameters parameters);
    }
}
