using System;
using System.Globalization;

namespace Aras.I18NUtils
{
    /// <summary>
    /// Converts dates between the server's UTC values and the neutral text form
    /// "yyyy-MM-ddTHH:mm:ss" read in a named time zone. A null time zone means no conversion:
    /// the text is taken as UTC and UTC is written out.
    /// </summary>
    internal static class DateTimeConverter
    {
        private const string NeutralFormat = "yyyy-MM-ddTHH:mm:ss";

        private static readonly string[] NeutralInputFormats =
        {
            NeutralFormat,
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-dd",
        };

        /// <summary>
        /// Parses a neutral date read in the given time zone and returns it in UTC. Throws
        /// FormatException for any other text and TimeZoneNotFoundException for an unknown zone.
        /// </summary>
        internal static DateTime ParseFromLocal(string timeZoneName, string value)
        {
            if (value == null)
            {
                throw new FormatException("The date value is missing.");
            }

            DateTime parsed = DateTime.ParseExact(value.Trim(), NeutralInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (timeZoneName == null)
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), FindTimeZone(timeZoneName));
        }

        /// <summary>
        /// Writes a UTC date as neutral text in the given time zone.
        /// </summary>
        internal static string ToLocalString(string timeZoneName, DateTime value)
        {
            DateTime local = timeZoneName == null
                ? value
                : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc), FindTimeZone(timeZoneName));
            return local.ToString(NeutralFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the system knows a time zone of that name (Windows or IANA id).
        /// </summary>
        internal static bool HasTimeZone(string timeZoneName)
        {
            return !string.IsNullOrEmpty(timeZoneName) && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneName, out _);
        }

        /// <summary>
        /// Minutes to add to a time in the first zone to get the same instant in the second zone,
        /// at the given UTC moment (so daylight saving of that moment counts).
        /// </summary>
        internal static int OffsetBetweenTimeZones(string fromTimeZoneName, string toTimeZoneName, DateTime utcMoment)
        {
            DateTime utc = DateTime.SpecifyKind(utcMoment, DateTimeKind.Utc);
            TimeSpan from = FindTimeZone(fromTimeZoneName).GetUtcOffset(utc);
            TimeSpan to = FindTimeZone(toTimeZoneName).GetUtcOffset(utc);
            return (int)(to - from).TotalMinutes;
        }

        private static TimeZoneInfo FindTimeZone(string timeZoneName)
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneName);
        }
    }
}
