/*
 * Creates framework AES objects, keyed fresh or from caller bytes, and wraps RSA parameters in
 * RSACryptoAlgorithm; each call returns a new object owned by the caller.
 */
using System.Security.Cryptography;

namespace Aras.Cryptography
{
    /// <summary>
    /// AES (256-bit key, CBC, PKCS7 padding) and RSA, both from the framework.
    /// </summary>
    internal sealed class CryptoAlgorithmProvider : ICryptoAlgorithmProvider
    {
        public SymmetricAlgorithm CreateSymmetricAlgorithm()
        {
            var aes = Aes.Create();
            // Size is set before GenerateKey, so the new key is 32 bytes.
            aes.KeySize = 256;
            aes.GenerateKey();
            aes.GenerateIV();
            return aes;
        }

        public SymmetricAlgorithm CreateSymmetricAlgorithm(byte[] key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        public RSACryptoAlgorithm CreateAsymmetricAlgorithm(RSAParameters parameters)
        {
            return new RSACryptoAlgorithm(parameters);
        }
    }
}
