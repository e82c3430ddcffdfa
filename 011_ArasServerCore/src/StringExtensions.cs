/*
 * XML-escaping string extension: null and empty input come back unchanged, and anything else goes
 * through SecurityElement.Escape.
 */
using System.Security;

namespace Aras.Server.Core
{
    static class StringExtensions
    {
        internal static string EscapeXml(this string input)
        {
            var result = input;
            if (!string.IsNullOrEmpty(input))
            {
                result = SecurityElement.Escape(input);
            }
            return result;
        }
    }
}
