/*
 * Hashes a stream in two levels: each 8 KB chunk is hashed alone, the chunk hashes are joined in
 * order, and that joined array is hashed once more, so the result differs from hashing the whole
 * stream at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aras.Cryptography;

namespace Aras.Server.Core
{
  internal static class HashAlgorithmExtensions
  {
    internal static byte[] ComputeHash(this IHashAlgorithm hashAlgorithm, Stream stream)
    {
      int bufferSize = 8192;// 8 KB
      List<byte> result = new List<byte>();
      byte[] buffer = new byte[bufferSize];

      int bytesRead;
      while ((bytesRead = ReadChunk(stream, buffer)) > 0)
      {
        // A short last chunk is trimmed so stale bytes stay out; a 10000-byte stream hashes 8192
        // then 1808 bytes.
        var chunkHash = hashAlgorithm.ComputeHash(bytesRead == bufferSize ? buffer : buffer.Take(bytesRead).ToArray());
        result.AddRange(chunkHash);
      }

      return hashAlgorithm.ComputeHash(result.ToArray());
    }

    private static int ReadChunk(Stream stream, byte[] buffer)
    {
      int total = 0;
      int read;
      // Read may return fewer bytes than asked, so this fills the buffer until full or end of
      // stream.
      while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
      {
        total += read;
      }
      return total;
    }
  }
}
