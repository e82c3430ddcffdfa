namespace Aras.Common.Cryptography
{
    /// <summary>
    /// Encrypts and decrypts with the server's shared symmetric key.
    /// </summary>
    internal interface ISymmetricAlgorithms
    {
        /// <summary>
        /// Decrypt bytes
        /// </summary>
        /// <param name="inBytes">Encrypted bytes</param>
        /// <returns>Decrypted string</returns>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Decrypting failed</exception>
        string DecryptBytes(byte[] inBytes);

        /// <summary>
        /// Encrypt string
        /// </summary>
        /// <param name="inString">String to encrypt</param>
        /// <returns>Encrypted bytes</returns>
        byte[] EncryptString(string inString);
    }
}
