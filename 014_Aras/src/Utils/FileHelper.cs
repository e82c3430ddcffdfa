/*
 * Wraps a WebException in a new one whose message is the server's response body if a response
 * exists, or "Server Error: " plus the original message otherwise, keeping the original as inner
 * exception.
 */
using System.IO;
using System.Net;

namespace Aras.Utils
{
  internal static class FileHelper
  {
    internal static WebException GenerateServerError(WebException ex)
    {
      return new WebException(GenerateServerErrorMessage(ex), ex);
    }

    internal static string GenerateServerErrorMessage(WebException ex)
    {
      string message = string.Empty;

      if (ex.Response != null)
      {
        using (var streamReader = new StreamReader(ex.Response.GetResponseStream()))
        {
          message += streamReader.ReadToEnd();
        }
      }
      else
      {
        message += "Server Error: " + ex.Message;
      }
      return message;
    }
  }
}
