/*
 * Converts between date strings and DateTime values using a custom format pattern supplied by the
 * caller.
 */
namespace Aras.Server.Core
{
    using System;

    public static class ModuleParseToDate
    {
        public static DateTime parseToDate(string dateString, string datePattern)
        {
            const string defaultDatePattern = "MM/dd/yyyy";

            // A null or empty pattern falls back to MM/dd/yyyy; otherwise each 'a' becomes the
            // .NET AM/PM specifier 'tt' and each 'E' the full day-name specifier 'dddd', wherever
            // they appear in the pattern.
            if(string.IsNullOrEmpty(datePattern))
            {
                datePattern = defaultDatePattern;
            }
            else
            {
                datePattern = datePattern.Replace("a", "tt");
                datePattern = datePattern.Replace("E", "dddd");
            }
            // The one pattern is placed in every date and time pattern slot of a fresh provider,
            // which DateTime.Parse then uses as its format information.
            var provider = new System.Globalization.DateTimeFormatInfo();   
            provider.FullDateTimePattern = datePattern;
            provider.LongDatePattern = datePattern;
            provider.ShortDatePattern = datePattern;
            provider.LongTimePattern = datePattern;
            provider.ShortTimePattern = datePattern;
            return DateTime.Parse(dateString, provider);
        }

        public static string parseFromDate(DateTime dateTime, string datePattern)
        {
            // Uses invariant culture names and separators when the caller gives no provider.
            return parseFromDate(dateTime, datePattern, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        public static string parseFromDate(DateTime dateTime, string datePattern, IFormatProvider formatProvider)
        {
            if (formatProvider == null)
            {
                throw new ArgumentNullException(nameof(formatProvider));
            }

            return dateTime.ToString(datePattern, formatProvider);
        }
    }
}
