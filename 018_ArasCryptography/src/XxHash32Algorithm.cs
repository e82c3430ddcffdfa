/*
 * Computes xxHash32 with seed zero over a byte array. Long inputs run through four striped
 * accumulators, then the tail is mixed word by word and byte by byte. A final avalanche spreads
 * the bits before the value is written big-endian. A null buffer becomes an empty span and hashes
 * like empty input.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Aras.Cryptography
{
    /// <summary>
    /// xxHash32 with seed 0; the 4-byte result is written big-endian.
    /// </summary>
    internal sealed class XxHash32Algorithm : HashAlgorithmBase
    {
        /// <summary>
        /// The five 32-bit multipliers of the xxHash32 algorithm; changing any one changes every
        /// stored hash.
        /// </summary>
        private const uint Prime1 = 2654435761U;
        private const uint Prime2 = 2246822519U;
        private const uint Prime3 = 3266489917U;
        private const uint Prime4 = 668265263U;
        private const uint Prime5 = 374761393U;

        public override byte[] ComputeHash(byte[] buffer)
        {
            ReadOnlySpan<byte> data = buffer;
            int length = data.Length;
            int offset = 0;
            uint hash;

            if (length >= 16)
            {
                uint v1 = unchecked(Prime1 + Prime2);
                uint v2 = Prime2;
                uint v3 = 0;
                uint v4 = unchecked(0 - Prime1);
                // Consumes whole 16-byte stripes only; a 37-byte input runs two stripes and leaves
                // offset 32 with 5 bytes for the tail loops.
                for (; offset <= length - 16; offset += 16)
                {
                    v1 = Round(v1, BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset)));
                    v2 = Round(v2, BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 4)));
                    v3 = Round(v3, BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 8)));
                    v4 = Round(v4, BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 12)));
                }

                hash = unchecked(BitOperations.RotateLeft(v1, 1) + BitOperations.RotateLeft(v2, 7)
                    + BitOperations.RotateLeft(v3, 12) + BitOperations.RotateLeft(v4, 18));
            }
            else
            {
                hash = Prime5;
            }

            unchecked
            {
                // Adding the length, modulo 2^32, makes inputs that differ only in length diverge.
                hash += (uint)length;
                // For the 37-byte case one word is read (offset 32 to 36), then the byte loop
                // takes the last byte.
                for (; offset <= length - 4; offset += 4)
                {
                    hash += BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset)) * Prime3;
                    hash = BitOperations.RotateLeft(hash, 17) * Prime4;
                }

                for (; offset < length; offset++)
                {
                    hash += data[offset] * Prime5;
                    hash = BitOperations.RotateLeft(hash, 11) * Prime1;
                }

                hash ^= hash >> 15;
                hash *= Prime2;
                hash ^= hash >> 13;
                hash *= Prime3;
                hash ^= hash >> 16;
            }

            var result = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(result, hash);
            return result;
        }

        private static uint Round(uint acc, uint lane)
        {
            return unchecked(BitOperations.RotateLeft(acc + lane * Prime2, 13) * Prime1);
        }
    }
}
