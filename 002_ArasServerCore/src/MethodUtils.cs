/*
 * Small helpers that create upper-case hex ids, parse enum names with a fallback, and convert
 * between booleans and the strings "1" and "0".
 */
using System;
using System.Globalization;

namespace Aras.Server.Core
{
    /// <exclude/>
    internal static class MethodUtils
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, which are then upper-cased.
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N").ToUpper(CultureInfo.InvariantCulture);

        internal static T GetEnumByValue<T>(this string value, string noneValue) where T : struct, IConvertible
        {
            var enumType = typeof(T);
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            // Enum.Parse throws ArgumentException when the name, or noneValue, is not a member of
            // T.
            return string.IsNullOrEmpty(value) ? (T)Enum.Parse(enumType, noneValue) : (T)Enum.Parse(enumType, value);
        }

        public static string Bool2String(this bool value) => value ? "1" : "0";

        public static string Bool2StringNullable(this bool? value) => !value.HasValue ? null : value.Value ? "1" : "0";

        /// <summary>
        /// Only the exact strings "1" and "0" are accepted; "true" or "" would throw.
        /// </summary>
        public static bool String2Bool(this string value) =>
            value == "1" ? true
            : value == "0" ? false
            : throw new ArgumentException("Boolean value isn't recognized.");
        public static bool? String2BoolNullable(this string value) => string.IsNullOrEmpty(value) ? null : String2Bool(value);
    }
}
