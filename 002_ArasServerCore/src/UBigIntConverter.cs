/*
 * Converts between decimal strings, unsigned 64-bit values and 8-byte big-endian arrays, with
 * every conversion passing through ulong.
 */
using System;
using System.Linq;
using System.Globalization;

namespace Aras.Server.Core
{
	internal static class UBigIntConverter
	{
		private const int UBigIntByteArrayLength = 8;

		public static string ToHexString(string value)
		{
			// Produces lowercase hex padded to 16 digits; for example, "255" gives
			// 0x00000000000000ff.
			return "0x" + string.Format(CultureInfo.InvariantCulture, "{0:x}", ToULong(value)).PadLeft(16, '0');
		}

		public static string ToNumericString(byte[] value)
		{
			return ToNumericString(ToULong(value));
		}

		public static ulong ToULong(byte[] value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			if (value.Length > UBigIntByteArrayLength)
				throw new ArgumentOutOfRangeException("value", value.Length, string.Format(CultureInfo.InvariantCulture, "Max length is {0}", UBigIntByteArrayLength));

			// Input is read as big-endian. On little-endian hosts the bytes are reversed and then
			// zero-padded at the end, so {0x01, 0x02} yields 258.
			if (BitConverter.IsLittleEndian)
				value = value.Reverse().ToArray();

			if (value.Length < UBigIntByteArrayLength)
				Array.Resize(ref value, UBigIntByteArrayLength);

			return BitConverter.ToUInt64(value, 0);
		}

		public static byte[] ToBytes(string value)
		{
			return ToBytes(ToULong(value));
		}

		public static ulong ToULong(string value)
		{
			// Throws on non-numeric or negative input, and on values above ulong.MaxValue.
			return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
		}

		public static byte[] ToBytes(ulong value)
		{
			byte[] result = BitConverter.GetBytes(value);

			// The result is always big-endian, the layout ToULong(byte[]) expects.
			if (BitConverter.IsLittleEndian)
				return result.Reverse().ToArray();
			else
				return result;
		}

		public static string ToNumericString(ulong value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

	}
}
