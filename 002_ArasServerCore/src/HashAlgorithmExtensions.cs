using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aras.Cryptography;

namespace Aras.Server.Core
{
  internal static class HashAlgorithmExtensions
  {
    /// <summary>
    /// The result is a hash of the concatenated 8 KB chunk hashes, not a plain hash of the stream
    /// bytes. An empty stream yields the hash of an empty array.
    /// </summary>
    internal static byte[] ComputeHash(this IHashAlgorithm hashAlgorithm, Stream stream)
    {
      int bufferSize = 8192;// 8 KB
      List<byte> result = new List<byte>();
      byte[] buffer = new byte[bufferSize];

      while (stream.Read(buffer, 0, bufferSize) > 0)
      {
        var chunkHash = hashAlgorithm.ComputeHash(buffer);
        result.AddRange(chunkHash);
      }

      return hashAlgorithm.ComputeHash(result.ToArray());
    }
  }
}
