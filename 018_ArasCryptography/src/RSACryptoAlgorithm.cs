using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace Aras.Cryptography
{
    /// <summary>
    /// RSA with a given key: OAEP (SHA-256) encryption and PKCS#1 signature checks.
    /// </summary>
    internal sealed class RSACryptoAlgorithm : IDisposable
    {
        /// <summary>
        /// Name of the embedded resource holding the signer's public key as serialized
        /// RSAParameters.
        /// </summary>
        private const string PublicKeyResourceName = "Aras.Cryptography.public_key";

        private readonly RSA _rsa;

        internal RSACryptoAlgorithm(RSAParameters parameters)
        {
            _rsa = RSA.Create(parameters);
        }

        public byte[] Encrypt(byte[] data)
        {
            return _rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);
        }

        /// <summary>
        /// Checks a SHA-256 signature of the data.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature)
        {
            return _rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Checks a SHA-1 signature of the content against the embedded public key. Without that
        /// key nothing can be verified, so it throws InvalidDataException.
        /// </summary>
        internal static bool VerifyDataSHA1(byte[] signature, byte[] content)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PublicKeyResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidDataException();
                }

                RSAParameters parameters;
                using (var reader = XmlReader.Create(stream))
                {
                    parameters = (RSAParameters)new XmlSerializer(typeof(RSAParameters)).Deserialize(reader);
                }

                using (var rsa = RSA.Create(parameters))
                {
                    return rsa.VerifyData(content, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                }
            }
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }
}
