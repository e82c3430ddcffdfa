/*
 * Creates and checks Base64url tokens of 40 bytes: a new GUID XORed with the current UTC time,
 * then the plain GUID, then the 8 time bytes. A check recomputes the first 16 bytes from the other
 * two and compares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace Aras.Utils
{
    internal static class VaultServerTokenGenerator
    {
        public static string GenerateToken()
        {
            var timeBytes = BitConverter.GetBytes(DateTime.UtcNow.ToBinary());
            var guidBytes = Guid.NewGuid().ToByteArray();
            var tokenBytes = XorEncryptDecrypt(guidBytes, timeBytes)
                .Concat(guidBytes)
                .Concat(timeBytes)
                .ToArray();
            return Base64UrlTextEncoder.Encode(tokenBytes);
        }

        public static bool CheckToken(string token)
        {
            try
            {
                var tokenBytes = Base64UrlTextEncoder.Decode(token);
                var timeBytes = tokenBytes.Skip(32).ToArray();
                var encodedGuid = new Guid(tokenBytes.Take(16).ToArray());
                // Any malformed input returns false through the catch. Fewer than 32 bytes makes a
                // Guid constructor throw, and exactly 32 leaves an empty pattern, so the modulo
                // divides by zero.
                var decodedGuid = new Guid(XorEncryptDecrypt(tokenBytes.Skip(16).Take(16), timeBytes).ToArray());
                return encodedGuid == decodedGuid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The pattern repeats, so with 8 time bytes input byte 9 is combined with pattern byte 1;
        /// applying the XOR twice restores the input.
        /// </summary>
        private static IEnumerable<byte> XorEncryptDecrypt(IEnumerable<byte> input, IList<byte> pattern)
        {
            return input.Select((b, i) => (byte)(b ^ pattern[i % pattern.Count]));
        }
    }
}
