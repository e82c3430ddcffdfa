namespace Aras.Common.Cryptography
{
    using Aras.Cryptography;
    using Aras.Server.Core.Cryptography;
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// This class provides public interface to access SymmetricAlgorithms in Common Tier
    /// </summary>
    internal class SymmetricAlgorithms : ISymmetricAlgorithms
    {
        private readonly IDistributedSynchronizerFactory _distributedSyncFactory;

        public SymmetricAlgorithms(IDistributedSynchronizerFactory distributed)
        {
            _distributedSyncFactory = distributed;
        }

        /// <summary>
        /// Decrypt bytes
        /// </summary>
        /// <param name="inBytes">Encrypted bytes</param>
        /// <returns>Decrypted string</returns>  
        /// <exception cref="System.Security.Cryptography.CryptographicException">Decrypting failed</exception>
        public string DecryptBytes(byte[] inBytes)
        {
            // The loop allows one retry: the first CryptographicException drops the cached private
            // key so the next pass rebuilds the algorithm with a freshly read key; a second
            // failure is rethrown.
            const int repeat = 2;
            for (int i = 0; i < repeat; ++i)
            {
                byte[] result = null;
                try
                {
                    // A new builder is made on every pass so a retry picks up whatever key the
                    // reset cache now yields.
                    using (var builder = new StorageSymmetricCryptoAlgorithmBuilder(_distributedSyncFactory))
                    {
                        new CryptoAlgorithmDirector().Construct(builder);
                        result = builder.GetAlgorithm().Decrypt(inBytes);
                    }
                }
                catch (CryptographicException)
                {
                    switch (i)
                    {
                        case 0:
                            var synchronizer = _distributedSyncFactory.GetSynchronizer();
                            // We have metter to get key here, because we want to handle situations when the server is multiserver scheme and couldn't read interlocaly update file
                            synchronizer.ResetCache(AtomicAction.CreatePrivateKey.ToString());
                            break;
                        default:
                            throw;
                    }
                }
                // Reached with a null result only after the first failure; the loop then runs its
                // second pass.
                if (result != null)
                {
                    // UTF-16 decoding matches the Encoding.Unicode used by EncryptString, so only
                    // bytes produced by that method round-trip to the same text.
                    return Encoding.Unicode.GetString(result);
                }
            }
            // Only reachable if both passes finish without a result and without throwing.
            throw new CryptographicException("Decrypting failed");
        }

        /// <summary>
        /// Encrypt string
        /// </summary>
        /// <param name="inString">String to encrypt</param>
        /// <returns>Encrypted bytes</returns>        
        public byte[] EncryptString(string inString)
        {
            // Text is encoded as UTF-16 so DecryptBytes can turn the bytes back into the same
            // string.
            byte[] inBytes = Encoding.Unicode.GetBytes(inString);
            using (var builder = new StorageSymmetricCryptoAlgorithmBuilder(_distributedSyncFactory))
            {
                new CryptoAlgorithmDirector().Construct(builder);
                return builder.GetAlgorithm().Encrypt(inBytes);
            }
        }
    }
}
