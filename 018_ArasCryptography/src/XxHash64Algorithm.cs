/*
 * Computes xxHash64 with seed zero. Inputs of 32 bytes or more run four 64-bit lane accumulators
 * over 32-byte stripes and fold them back with merge rounds. The tail is then mixed in 8-, 4- and
 * 1-byte steps before a final avalanche and a big-endian write. Null input hashes like empty
 * input, starting from Prime5.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Aras.Cryptography
{
    /// <summary>
    /// xxHash64 with seed 0; the 8-byte result is written big-endian.
    /// </summary>
    internal sealed class XxHash64Algorithm : HashAlgorithmBase
    {
        private const ulong Prime1 = 11400714785074694791UL;
        private const ulong Prime2 = 14029467366897019727UL;
        private const ulong Prime3 = 1609587929392839161UL;
        private const ulong Prime4 = 9650029242287828579UL;
        private const ulong Prime5 = 2870177450012600261UL;

        public override byte[] ComputeHash(byte[] buffer)
        {
            ReadOnlySpan<byte> data = buffer;
            int length = data.Length;
            int offset = 0;
            ulong hash;

            // All additions and multiplications wrap modulo 2^64 here; without unchecked a checked
            // build would throw on overflow.
            unchecked
            {
                if (length >= 32)
                {
                    ulong v1 = Prime1 + Prime2;
                    ulong v2 = Prime2;
                    ulong v3 = 0;
                    ulong v4 = 0 - Prime1;
                    // A 45-byte input takes one stripe, leaving offset 32 and 13 bytes: the 8-byte
                    // loop reads to 40, the 4-byte step to 44, and the byte loop takes the last
                    // one.
                    for (; offset <= length - 32; offset += 32)
                    {
                        v1 = Round(v1, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset)));
                        v2 = Round(v2, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset + 8)));
                        v3 = Round(v3, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset + 16)));
                        v4 = Round(v4, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset + 24)));
                    }

                    hash = BitOperations.RotateLeft(v1, 1) + BitOperations.RotateLeft(v2, 7)
                        + BitOperations.RotateLeft(v3, 12) + BitOperations.RotateLeft(v4, 18);
                    // Each lane is scrambled again and folded into the sum, a step xxHash32 does
                    // not have.
                    hash = MergeRound(hash, v1);
                    hash = MergeRound(hash, v2);
                    hash = MergeRound(hash, v3);
                    hash = MergeRound(hash, v4);
                }
                else
                {
                    hash = Prime5;
                }

                hash += (ulong)length;
                for (; offset <= length - 8; offset += 8)
                {
                    hash ^= Round(0, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset)));
                    hash = BitOperations.RotateLeft(hash, 27) * Prime1 + Prime4;
                }

                if (offset <= length - 4)
                {
                    // The 32-bit read widens to ulong before multiplying by Prime1, so the product
                    // keeps 64 bits.
                    hash ^= BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset)) * Prime1;
                    hash = BitOperations.RotateLeft(hash, 23) * Prime2 + Prime3;
                    offset += 4;
                }

                for (; offset < length; offset++)
                {
                    hash ^= data[offset] * Prime5;
                    hash = BitOperations.RotateLeft(hash, 11) * Prime1;
                }

                hash ^= hash >> 33;
                hash *= Prime2;
                hash ^= hash >> 29;
                hash *= Prime3;
                hash ^= hash >> 32;
            }

            var result = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(result, hash);
            return result;
        }

        /// <summary>
        /// One lane step: multiply the lane, add, rotate left by 31, multiply.
        /// </summary>
        private static ulong Round(ulong acc, ulong lane)
        {
            return unchecked(BitOperations.RotateLeft(acc + lane * Prime2, 31) * Prime1);
        }

        /// <summary>
        /// Folds one lane into the accumulator through a zero-based Round, then multiplies and adds
        /// to spread it.
        /// </summary>
        private static ulong MergeRound(ulong acc, ulong value)
        {
            return unchecked((acc ^ Round(0, value)) * Prime1 + Prime4);
        }
    }
}
