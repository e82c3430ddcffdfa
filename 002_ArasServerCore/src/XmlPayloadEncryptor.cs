/*
 * Hybrid-encrypts a string payload: the UTF-8 bytes are encrypted with a symmetric algorithm
 * instance, and its key and IV are each encrypted with an asymmetric algorithm built from the
 * public RSA parameters of RsaParameters.GetArasPublic. All three results are returned
 * Base64-encoded in an encryptedPayload XML fragment with CRLF line breaks.
 */
using System;
using System.Text;
using Aras.Cryptography;

namespace Aras.Server.Core
{
    internal class XmlPayloadEncryptor : IPayloadEncryptor
    {
        private readonly ICryptoAlgorithmProvider _cryptoAlgorithmProvider;
        public XmlPayloadEncryptor(
            ICryptoAlgorithmProvider cryptoAlgorithmProvider)
        {
            _cryptoAlgorithmProvider = cryptoAlgorithmProvider;
        }

        public string Encrypt(string payload)
        {

            // Both algorithm objects are disposed when the method returns; the key and IV sent are
            // those of the symmetric instance created here, which also encrypted the payload.
            using (var aes = _cryptoAlgorithmProvider.CreateSymmetricAlgorithm())
            using (var arasRsa = _cryptoAlgorithmProvider.CreateAsymmetricAlgorithm(RsaParameters.GetArasPublic()))
            {
                byte[] cipherData = aes.Encrypt(Encoding.UTF8.GetBytes(payload));
                byte[] encryptedAesKey = arasRsa.Encrypt(aes.Key);
                byte[] encryptedAesIV = arasRsa.Encrypt(aes.IV);

                return "\r\n<encryptedPayload>\r\n" +
                    $"<cipherData>{Convert.ToBase64String(cipherData)}</cipherData>\r\n" +
                    $"<secureKey>{Convert.ToBase64String(encryptedAesKey)}</secureKey>\r\n" +
                    $"<initVector>{Convert.ToBase64String(encryptedAesIV)}</initVector>\r\n" +
                    "</encryptedPayload>";
            }
        }
    }
}
