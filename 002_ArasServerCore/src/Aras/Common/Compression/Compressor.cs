/*
 * Compresses and decompresses byte arrays with GZip or Deflate, chosen by a CompressionType value;
 * any other value passes the input through unchanged. Decompress copies the compressed bytes into
 * a MemoryStream, wraps it in the matching decompression stream and drains that stream into a new
 * array through GetResultBytes. The Stream overload first buffers its input with
 * StreamToByteArray. Compress writes the whole array into a compression stream over a MemoryStream
 * and returns the collected output. The class keeps no state and has only a private constructor,
 * so all work goes through its static members.
 */
namespace Aras.Common.Compression
{
    using System.IO;
    using System.IO.Compression;

    internal class Compressor
    {
        private Compressor()
        {
        }

        /// <summary>
        /// Chunk size for the copy loops, which allocate BufferSize + 1 = 257 bytes for each read.
        /// </summary>
        private const int BufferSize = 256;

        #region Decompress
        internal static byte[] Decompress(byte[] data, CompressionType type)
        {
            MemoryStream ms = null;
            byte[] result;
            try
            {
                if (type == CompressionType.gzip)
                {
                    ms = new MemoryStream(data);

                    using (GZipStream stream = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // The GZipStream now owns ms and disposes it along with itself. Clearing
                        // the local keeps the finally block from disposing it a second time, so
                        // that block only cleans up when the constructor threw before taking
                        // ownership.
                        ms = null;
                        result = GetResultBytes(stream);
                    }
                }
                else  if (type == CompressionType.deflate)
                {
                    ms = new MemoryStream(data);

                    using (DeflateStream stream = new DeflateStream(ms, CompressionMode.Decompress))
                    {
                        ms = null;
                        result = GetResultBytes(stream);
                    }
                }
                else
                {
                    // Other types return the same array reference, not a copy.
                    return data;
                }
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }
            return result;
        }

        private static byte[] GetResultBytes(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                var buffer = new byte[BufferSize + 1];

                var count = stream.Read(buffer, 0, buffer.Length);
                while (count > 0)
                {
                    ms.Write(buffer, 0, count);
                    count = stream.Read(buffer, 0, buffer.Length);
                }

                return ms.ToArray();
            }
        }


        internal static byte[] Decompress(Stream data, CompressionType type)
        {
            return Decompress(StreamToByteArray(data), type);
        }

        #endregion

        #region Helpers
        private static byte[] StreamToByteArray(Stream stream)
        {
            // MemoryStream.ToArray returns the full contents whatever the Position is, whereas
            // other streams are read only from their current position to the end.
            if (stream is MemoryStream)
            {
                return ((MemoryStream)stream).ToArray();
            }
            else
            {
                var buffer = new byte[BufferSize + 1];

                using (MemoryStream outMs = new MemoryStream())
                {
                    var count = stream.Read(buffer, 0, buffer.Length);
                    while (count > 0)
                    {
                        outMs.Write(buffer, 0, count);
                        count = stream.Read(buffer, 0, buffer.Length);
                    }

                    return outMs.ToArray();
                }
            }
        }
        #endregion

        #region Compress
        internal static byte[] Compress(byte[] data, CompressionType type)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (type == CompressionType.gzip)
                {
                    using (GZipStream stream = new GZipStream(ms, CompressionMode.Compress))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    // ToArray runs after the compression stream is disposed, because disposal
                    // flushes the final compressed block; a closed MemoryStream still allows
                    // ToArray.
                    return ms.ToArray();
                }
                else if (type == CompressionType.deflate)
                {
                    using (DeflateStream stream = new DeflateStream(ms, CompressionMode.Compress))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
                else
                {
                    return data;
                }
            }
        }
        #endregion
    }

}
