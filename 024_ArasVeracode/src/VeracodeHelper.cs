namespace Aras.Veracode
{
    /// <summary>
    /// Text cleansing for log output, callable as an extension of string.
    /// </summary>
    internal static class VeracodeHelper
    {
        /// <summary>
        /// Drops line breaks (raw and percent-encoded) and escapes XML special characters, the same
        /// rule as the server core's own VeracodeHelper.
        /// </summary>
        internal static string SanitizeString(this string input)
        {
            return Aras.Server.Core.VeracodeHelper.SanitizeString(input);
        }
    }
}
