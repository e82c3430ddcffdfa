using System.Net;
using Aras.Server.Core;

namespace Aras.Server.SSVC.Notifications
{
    /// <summary>
    /// Turns the plain text of a message into the HTML a notification e-mail shows.
    /// </summary>
    internal static class MessageContentTransformer
    {
        /// <summary>
        /// The text is HTML-encoded and each line break becomes &lt;br/&gt;; the HTML is then
        /// escaped for XML, so the result can be put into an AML property as it is and reads back
        /// as HTML.
        /// </summary>
        internal static string ConvertIntoMailMessage(string messageText)
        {
            string html = WebUtility.HtmlEncode(messageText ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "<br/>");
            return BaseXml.Escape4XML(html);
        }
    }
}
