/*
 * Computes the 128-bit CityHash of a byte array with fixed constants and no caller seed.
 * ComputeHash takes the first 16 bytes, when there are that many, as two 64-bit seeds and hashes
 * the rest with WithSeed; shorter input is hashed whole with two constant seeds. WithSeed sends
 * input under 128 bytes to CityMurmur, and otherwise mixes 128-byte blocks and then the tail into
 * four 64-bit lanes. HashLen16 is the mixer used throughout. All arithmetic is unchecked, so sums
 * and products wrap modulo 2^64.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace Aras.Cryptography
{
    /// <summary>
    /// CityHash128 (version 1.1) without a seed; the result is the low 64 bits followed by the
    /// high 64 bits, each little-endian.
    /// </summary>
    internal sealed class CityHash128Algorithm : HashAlgorithmBase
    {
        private const ulong K0 = 0xc3a5c85c97cb3127UL;
        private const ulong K1 = 0xb492b66fbe98f273UL;
        private const ulong K2 = 0x9ae16a3b2f90404fUL;
        private const ulong KMul = 0x9ddfea08eb382d69UL;

        public override byte[] ComputeHash(byte[] buffer)
        {
            // A null buffer converts to an empty span and so hashes like an empty array. A 20-byte
            // input takes its seeds from bytes 0 to 15 and hashes bytes 16 to 19 through
            // CityMurmur.
            ReadOnlySpan<byte> s = buffer;
            (ulong low, ulong high) = s.Length >= 16
                ? WithSeed(s.Slice(16), Fetch64(s, 0), unchecked(Fetch64(s, 8) + K0))
                : WithSeed(s, K0, K1);

            var result = new byte[16];
            BinaryPrimitives.WriteUInt64LittleEndian(result, low);
            BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(8), high);
            return result;
        }

        /// <summary>
        /// Little-endian reads give the same hash on any platform. A read past the end throws, so
        /// callers keep every offset at least 8 bytes (4 for Fetch32) before the end.
        /// </summary>
        private static ulong Fetch64(ReadOnlySpan<byte> s, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(s.Slice(offset));

        private static ulong Fetch32(ReadOnlySpan<byte> s, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(offset));

        /// <summary>
        /// The rotation is to the right.
        /// </summary>
        private static ulong Rotate(ulong value, int shift) => BitOperations.RotateRight(value, shift);

        private static ulong ShiftMix(ulong value) => value ^ (value >> 47);

        private static ulong HashLen16(ulong u, ulong v) => HashLen16(u, v, KMul);

        private static ulong HashLen16(ulong u, ulong v, ulong mul)
        {
            unchecked
            {
                ulong a = (u ^ v) * mul;
                a ^= a >> 47;
                ulong b = (v ^ a) * mul;
                b ^= b >> 47;
                return b * mul;
            }
        }

        /// <summary>
        /// Hashes up to 16 bytes with a length-dependent multiplier; its two reads overlap when the
        /// input is shorter than twice the read size. With 5 bytes, the 32-bit reads cover bytes 0
        /// to 3 and 1 to 4. With 3 bytes, y takes s[0] and s[1], while z adds 3 to s[2] shifted
        /// left by 2.
        /// </summary>
        private static ulong HashLen0To16(ReadOnlySpan<byte> s)
        {
            unchecked
            {
                int len = s.Length;
                if (len >= 8)
                {
                    ulong mul = K2 + (ulong)len * 2;
                    ulong a = Fetch64(s, 0) + K2;
                    ulong b = Fetch64(s, len - 8);
                    ulong c = Rotate(b, 37) * mul + a;
                    ulong d = (Rotate(a, 25) + b) * mul;
                    return HashLen16(c, d, mul);
                }

                if (len >= 4)
                {
                    ulong mul = K2 + (ulong)len * 2;
                    ulong a = Fetch32(s, 0);
                    return HashLen16((ulong)len + (a << 3), Fetch32(s, len - 4), mul);
                }

                if (len > 0)
                {
                    uint y = s[0] + ((uint)s[len >> 1] << 8);
                    uint z = (uint)len + ((uint)s[len - 1] << 2);
                    return ShiftMix(y * K2 ^ z * K0) * K2;
                }

                return K2;
            }
        }

        /// <summary>
        /// Folds the 32 bytes at offset into two seeds and returns the new pair; the caller must
        /// leave 32 bytes from offset.
        /// </summary>
        private static (ulong, ulong) WeakHashLen32WithSeeds(ReadOnlySpan<byte> s, int offset, ulong a, ulong b)
        {
            unchecked
            {
                ulong w = Fetch64(s, offset);
                ulong x = Fetch64(s, offset + 8);
                ulong y = Fetch64(s, offset + 16);
                ulong z = Fetch64(s, offset + 24);
                a += w;
                b = Rotate(b + a + z, 21);
                ulong c = a;
                a += x;
                a += y;
                b += Rotate(a, 44);
                return (a + z, b + c);
            }
        }

        /// <summary>
        /// Used for inputs under 128 bytes. The last 16 bytes are folded in first, then 16-byte
        /// steps run from the start while l stays positive. For 40 bytes, l starts at 24 and the
        /// loop reads bytes 0 to 31. Bytes 32 to 39 enter only through the read of the last 8
        /// bytes.
        /// </summary>
        private static (ulong, ulong) CityMurmur(ReadOnlySpan<byte> s, ulong a, ulong b)
        {
            unchecked
            {
                int len = s.Length;
                ulong c;
                ulong d;
                int l = len - 16;
                if (l <= 0)
                {
                    a = ShiftMix(a * K1) * K1;
                    c = b * K1 + HashLen0To16(s);
                    // Under 8 bytes there is no 64-bit word to read, so c stands in for it.
                    d = ShiftMix(a + (len >= 8 ? Fetch64(s, 0) : c));
                }
                else
                {
                    c = HashLen16(Fetch64(s, len - 8) + K1, a);
                    d = HashLen16(b + (ulong)len, c + Fetch64(s, len - 16));
                    a += d;
                    int offset = 0;
                    do
                    {
                        a ^= ShiftMix(Fetch64(s, offset) * K1) * K1;
                        a *= K1;
                        b ^= a;
                        c ^= ShiftMix(Fetch64(s, offset + 8) * K1) * K1;
                        c *= K1;
                        d ^= c;
                        offset += 16;
                        l -= 16;
                    }
                    while (l > 0);
                }

                a = HashLen16(a, c);
                b = HashLen16(d, b);
                return (a ^ b, HashLen16(b, a));
            }
        }

        private static (ulong, ulong) WithSeed(ReadOnlySpan<byte> s, ulong seedLow, ulong seedHigh)
        {
            if (s.Length < 128)
            {
                return CityMurmur(s, seedLow, seedHigh);
            }

            unchecked
            {
                int len = s.Length;
                int offset = 0;
                ulong x = seedLow;
                ulong y = seedHigh;
                ulong z = (ulong)len * K1;
                ulong vFirst = Rotate(y ^ K1, 49) * K1 + Fetch64(s, 0);
                ulong vSecond = Rotate(vFirst, 42) * K1 + Fetch64(s, 8);
                ulong wFirst = Rotate(y + z, 35) * K1 + x;
                // Reads bytes 88 to 95 of the first block ahead of the loop; this point is only
                // reached with at least 128 bytes.
                ulong wSecond = Rotate(x + Fetch64(s, 88), 53) * K1;

                do
                {
                    // Each 128-byte block is two 64-byte rounds. Each round reads words at offset,
                    // hashes its two 32-byte halves, then swaps z and x.
                    for (int half = 0; half < 2; half++)
                    {
                        x = Rotate(x + y + vFirst + Fetch64(s, offset + 8), 37) * K1;
                        y = Rotate(y + vSecond + Fetch64(s, offset + 48), 42) * K1;
                        x ^= wSecond;
                        y += vFirst + Fetch64(s, offset + 40);
                        z = Rotate(z + wFirst, 33) * K1;
                        (vFirst, vSecond) = WeakHashLen32WithSeeds(s, offset, vSecond * K1, x + wFirst);
                        (wFirst, wSecond) = WeakHashLen32WithSeeds(s, offset + 32, z + wSecond, y + Fetch64(s, offset + 16));
                        (z, x) = (x, z);
                        offset += 64;
                    }

                    // len counts the bytes not yet covered by whole blocks: for 200 bytes, one
                    // block runs, offset ends at 128 and len at 72.
                    len -= 128;
                }
                while (len >= 128);

                x += Rotate(vFirst + z, 49) * K0;
                y = y * K0 + Rotate(wSecond, 37);
                z = z * K0 + Rotate(wFirst, 27);
                wFirst *= 9;
                vFirst *= K0;

                // Up to four 32-byte chunks are taken back from the end of the input.
                for (int tailDone = 0; tailDone < len;)
                {
                    // Chunks end at the end of the input and walk backwards, so the last may reach
                    // back into block data. With 72 bytes left after offset 128, chunks start at
                    // 168, 136 and 104, and the third overlaps the block.
                    tailDone += 32;
                    y = Rotate(x + y, 42) * K0 + vSecond;
                    wFirst += Fetch64(s, offset + len - tailDone + 16);
                    x = x * K0 + wFirst;
                    z += wSecond + Fetch64(s, offset + len - tailDone);
                    wSecond += vFirst;
                    (vFirst, vSecond) = WeakHashLen32WithSeeds(s, offset + len - tailDone, vFirst + z, vSecond);
                    vFirst *= K0;
                }

                // The four lanes and both v values collapse into the low and high halves returned
                // to ComputeHash.
                x = HashLen16(x, vFirst);
                y = HashLen16(y + z, wFirst);
                return (HashLen16(x + vSecond, wSecond) + y, HashLen16(x + wSecond, y + vSecond));
            }
        }
    }
}
