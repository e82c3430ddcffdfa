/*
 * Supplies string helpers tagged with Veracode cleanser attributes: one returns an unchanged copy,
 * one strips line breaks, and SanitizeString chains line-break stripping with XML escaping.
 */
namespace Aras.ConversionFramework.Processing
{
    using System.Security;
    using global::Veracode.Attributes;

    /// <summary>
    /// A static class to comply with Veracode standards.
    /// </summary>
    internal static class VeracodeHelper
    {
        [SqlQueryCleanser("SQL statements executed through ApplySQL is only allowed for Administrators or from a server-side method created by Administrators.\r\nSo, the SQL statements are considered as safe because Administrators must escape user input either through InnovatorDatabase.QuoteName or InnovatorDatabase.OuoteValue methods.")]
        internal static string EmptyCleanserForApprovedCases(string value)
        {
            // Copies the characters without altering them, so the result always equals the input.
            return new string(value.ToCharArray());
        }

        [CRLFCleanser]
        public static string RemoveCrLf(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                // Removes raw CR and LF plus their percent-encoded forms in both hex cases, e.g.
                // "a%0Db\n" becomes "ab".
                return input
                   .Replace("\r", string.Empty)
                   .Replace("\n", string.Empty)
                   .Replace("%0d", string.Empty)
                   .Replace("%0a", string.Empty)
                   .Replace("%0D", string.Empty)
                   .Replace("%0A", string.Empty);
            }

            // Null or empty input is returned as is.
            return input;
        }

        internal static string SanitizeString(string input)
        {
            // After stripping, XML special characters are escaped, e.g. "a<b\r\n" becomes
            // "a&lt;b".
            return SecurityElement.Escape(RemoveCrLf(input));
        }
    }
}
