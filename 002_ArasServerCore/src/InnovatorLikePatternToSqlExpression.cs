using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Converts Aras Innovator LIKE pattern to SQL expression suitable for usage in the SQL LIKE predicate.
    /// </summary>
    /// <example>
    /// Given the input pattern value like "Ytho*S" result will be "Ytho%S".
    /// </example>
    internal sealed class InnovatorLikePatternToSqlExpression
    {
        /// <summary>
        /// Original pattern as it is.
        /// </summary>
        private readonly string _pattern;

        public InnovatorLikePatternToSqlExpression(string pattern)
        {
            _pattern = pattern;
        }

        /// <summary>
        /// Builds nested SQL REPLACE calls rather than a transformed string, so _pattern must
        /// already be an SQL expression. The replacement order matters: backslashes are doubled
        /// first, so the backslashes added for '_' are not doubled again. '*' becomes '%'. The
        /// resulting LIKE needs ESCAPE '\' for "\_" to match a literal underscore.
        /// </summary>
        [ExcludeFromCodeCoverage] //Trivial
        public string ToSql()
        {
            var sanitized = SqlReplace(
                SqlReplace(
                SqlReplace(_pattern,
                "\\",
                @"\\"),
                "*",
                "%"),
                "_",
                @"\_");

            return sanitized;
        }

        /// <summary>
        /// Replaces occurrence of the escaped pattern in the value.
        /// </summary>
        [ExcludeFromCodeCoverage] //Not special, trivial, well possibly not trivial
        private static string SqlReplace(string value, string pattern, string replacement)
        {
            // value is inserted without quoting; pattern and replacement are wrapped in single
            // quotes.
            return FormattableString.Invariant($@"REPLACE({value}, '{pattern}', '{replacement}')");
        }
    }
}
