using System;
using System.Globalization;
using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// The language, locale and time zone of the session, read from the i18nsessioncontext of its
    /// ValidateUser response, and conversions between the neutral form values are stored in
    /// (yyyy-MM-ddTHH:mm:ss, invariant numbers) and the session's form.
    /// </summary>
    public class I18NSessionContext
    {
        private const string NeutralDateFormat = "yyyy-MM-ddTHH:mm:ss";
        private static readonly string[] NeutralDateFormats = { NeutralDateFormat, "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fff" };

        private readonly IServerConnection _serverConnection;
        private XmlNode _context;

        public I18NSessionContext(IServerConnection serverConnection)
        {
            _serverConnection = serverConnection ?? throw new ArgumentNullException(nameof(serverConnection));
        }

        private string GetValue(string name)
        {
            if (_context == null)
            {
                var validateUserResult = Item.CreateXmlDocument();
                string xml = _serverConnection.GetValidateUserXmlResult();
                if (!string.IsNullOrEmpty(xml))
                {
                    validateUserResult.LoadXml(xml);
                }

                _context = validateUserResult.SelectSingleNode("//i18nsessioncontext") ?? validateUserResult;
            }

            return _context.SelectSingleNode(name)?.InnerText ?? string.Empty;
        }

        public string GetLanguageCode()
        {
            return GetValue("language_code");
        }

        public string GetLocale()
        {
            return GetValue("locale");
        }

        public string GetTimeZone()
        {
            return GetValue("time_zone");
        }

        /// <summary>
        /// Minutes from corporate time to local time; 0 when the session gives none.
        /// </summary>
        public int GetCorporateToLocalOffset()
        {
            return int.TryParse(GetValue("corporate_to_local_offset"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset) ? offset : 0;
        }

        private CultureInfo GetCulture()
        {
            string locale = GetLocale();
            try
            {
                return string.IsNullOrEmpty(locale) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(locale);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// The .NET format of a named pattern (short_date, long_date, short_date_time,
        /// long_date_time) in the session's locale; any other pattern is taken as a format itself,
        /// and none means short_date.
        /// </summary>
        public string GetUIDatePattern(string pattern)
        {
            DateTimeFormatInfo format = GetCulture().DateTimeFormat;
            switch (pattern)
            {
                case null:
                case "":
                case "short_date":
                    return format.ShortDatePattern;
                case "long_date":
                    return format.LongDatePattern;
                case "short_date_time":
                    return format.ShortDatePattern + " " + format.ShortTimePattern;
                case "long_date_time":
                    return format.LongDatePattern + " " + format.LongTimePattern;
                default:
                    return pattern;
            }
        }

        /// <summary>
        /// A neutral value in the session's form: dates in the pattern, floats and decimals in the
        /// locale's number format; other types unchanged.
        /// </summary>
        public string ConvertFromNeutral(string neutralValue, string vbDataType, string pattern)
        {
            if (string.IsNullOrEmpty(neutralValue))
            {
                return neutralValue;
            }

            CultureInfo culture = GetCulture();
            switch (vbDataType)
            {
                case "date":
                    DateTime date = DateTime.ParseExact(neutralValue, NeutralDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    return date.ToString(GetUIDatePattern(pattern), culture);
                case "float":
                case "decimal":
                    return decimal.Parse(neutralValue, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(culture);
                default:
                    return neutralValue;
            }
        }

        /// <summary>
        /// A value in the session's form (or the invariant one) in the neutral form.
        /// </summary>
        public string ConvertToNeutral(string value, string vbDataType)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            CultureInfo culture = GetCulture();
            switch (vbDataType)
            {
                case "date":
                    if (!DateTime.TryParse(value, culture, DateTimeStyles.None, out DateTime date))
                    {
                        date = DateTime.Parse(value, CultureInfo.InvariantCulture);
                    }

                    return date.ToString(NeutralDateFormat, CultureInfo.InvariantCulture);
                case "float":
                case "decimal":
                    if (!decimal.TryParse(value, NumberStyles.Float, culture, out decimal number))
                    {
                        number = decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    }

                    return number.ToString(CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        /// <summary>
        /// A UTC date (neutral, or in the given pattern) as a neutral date in the session's time zone.
        /// An unknown time zone leaves the time in UTC.
        /// </summary>
        public string ConvertUtcDateTimeToNeutral(string utcValue, string pattern)
        {
            if (string.IsNullOrEmpty(utcValue))
            {
                return utcValue;
            }

            DateTime utc = string.IsNullOrEmpty(pattern)
                ? DateTime.ParseExact(utcValue, NeutralDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None)
                : DateTime.ParseExact(utcValue, pattern, CultureInfo.InvariantCulture);
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            DateTime local = utc;
            if (TimeZoneInfo.TryFindSystemTimeZoneById(GetTimeZone(), out TimeZoneInfo timeZone))
            {
                local = TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
            }

            return local.ToString(NeutralDateFormat, CultureInfo.InvariantCulture);
        }
    }
}
