/*
 * Immutable result of parsing a date string: the input, the parsed value if any, an error text and
 * a validity flag. The values are stored as given, with no checks between them.
 */
namespace Aras.Server.Core
{
    using System;


    internal class DateParseInfo
    {
        public DateParseInfo(string value, DateTime? parsedDate, string error, bool isValid)
        {
            Value = value;
            ParsedDate = parsedDate;
            Error = error;
            IsValid = isValid;
        }

        public string Value { get; }
        public DateTime? ParsedDate { get; }
        public bool IsValid { get; }
        public string Error { get; }
    }
}
