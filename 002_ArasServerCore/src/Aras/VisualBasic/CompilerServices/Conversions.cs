/*
 * Forwards Visual Basic style conversions and string formatting to the Microsoft.VisualBasic
 * runtime helpers, so values convert by VB rules and match what VB code would produce. ChrW is the
 * only method implemented here instead of forwarded.
 */
using System;

namespace Aras.VisualBasic.CompilerServices
{
    internal sealed class Conversions
    {
        /// <summary>
        /// VB rules accept numeric strings as well as boolean words, so "1" becomes true and "0"
        /// becomes false.
        /// </summary>
        public static bool ToBoolean(string Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(Value);
        }

        public static bool ToBoolean(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean(Value);
        }

        public static short ToShort(string Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToShort(Value);
        }

        public static short ToShort(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToShort(Value);
        }

        /// <summary>
        /// VB conversion rounds fractional values to the nearest even integer, so "2.5" gives 2 and
        /// "3.5" gives 4.
        /// </summary>
        public static int ToInteger(string Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Value);
        }

        public static int ToInteger(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Value);
        }

        public static uint ToUInteger(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToUInteger(Value);
        }

        public static long ToLong(string Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(Value);
        }

        public static long ToLong(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(Value);
        }

        public static DateTime ToDate(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToDate(Value);
        }

        public static string ToString(bool Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Value);
        }

        public static string ToString(int Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Value);
        }

        public static string ToString(object Value)
        {
            return global::Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Value);
        }

        /// <summary>
        /// Accepts -32768 through 65535, and anything outside that range throws ArgumentException.
        /// Masking with 65535 maps negative codes onto the upper half, so -1 becomes U+FFFF and
        /// -32768 becomes U+8000.
        /// </summary>
        public static char ChrW(int CharCode)
        {
            if (CharCode < -32768 || CharCode > 65535)
            {
                throw new ArgumentException("Argument_RangeTwoBytes, CharCode");
            }
            return Convert.ToChar(CharCode & 65535);
        }
    }
}
