namespace Aras.Cryptography
{
    /// <summary>
    /// A hash function over bytes; text is hashed as its UTF-8 bytes.
    /// </summary>
    internal interface IHashAlgorithm
    {
        byte[] ComputeHash(byte[] buffer);

        byte[] ComputeHash(string input);
    }
}
