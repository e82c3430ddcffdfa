using System.Text;

namespace Aras.Cryptography
{
    /// <summary>
    /// Shared text overload: a string is hashed as its UTF-8 bytes, so equal text always gives
    /// the same hash.
    /// </summary>
    internal abstract class HashAlgorithmBase : IHashAlgorithm
    {
        public abstract byte[] ComputeHash(byte[] buffer);

        public byte[] ComputeHash(string input)
        {
            return ComputeHash(Encoding.UTF8.GetBytes(input));
        }
    }
}
