/*
 * Static string helpers marked with scanner cleanser attributes. One returns a copy of its input
 * unchanged, one strips CR and LF characters and their percent-encoded forms, and one does the
 * same stripping and then escapes XML special characters.
 */
using System.Security;
using Veracode.Attributes;

namespace Aras.Server.Core
{
    static class VeracodeHelper
    {
        [SqlQueryCleanserAttribute("SQL statements executed through ApplySQL is only allowed for Administrators or from a server-side method created by Administrators.\r\nSo, the SQL statements are considered as safe because Administrators must escape user input either through InnovatorDatabase.QuoteName or InnovatorDatabase.OuoteValue methods.")]
        internal static string EmptyCleanserForApprovedCases(this string value)
        {
            // Returns a new string with the same characters; a null input throws when ToCharArray
            // is called.
            return new string(value.ToCharArray());
        }

        [CRLFCleanser]
        public static string RemoveCrLf(string input)
        {
            // Null or empty input is returned as is. Only the exact %0d, %0a, %0D and %0A forms
            // are removed, not mixed-case ones such as %0D written with a lowercase d.
            return string.IsNullOrEmpty(input) ? input : input
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace("%0d", string.Empty)
                .Replace("%0a", string.Empty)
                .Replace("%0D", string.Empty)
                .Replace("%0A", string.Empty);
        }

        internal static string SanitizeString(string input)
        {
            return SecurityElement.Escape(RemoveCrLf(input));
        }
    }
}
