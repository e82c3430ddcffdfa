/*
 * Copies a remote file into an ASP.NET Core response. DownloadFile hands off to
 * WriteFileToResponse, which builds the request through ApplicationRequestProvider with a
 * per-instance cookie container, sets no timeout and adds credentials when given. A failed request
 * becomes a WebException carrying the server's error text from FileHelper. On success the outgoing
 * response is cleared, given the upstream Content-Length and filled in 8192-byte chunks.
 */
using System;
using System.IO;
using System.Net;
using Aras.Net;
using Microsoft.AspNetCore.Http;

namespace Aras.Utils
{
  internal static class FileDownload
  {
    internal static void DownloadFile(Uri uri, HttpResponse response, ICredentials cred)
    {
      WriteFileToResponse(uri, response, cred);
    }

    private static void WriteFileToResponse(Uri uri, HttpResponse response, ICredentials cred)
    {
      HttpWebRequest request;
      ICookieContainerProvider cookieContainerProvider = CookieContainerProviderFactory.GetPerInstanceCookieContainerProvider();
      request = (HttpWebRequest)ApplicationRequestProvider.Instance.GetWebRequest(uri, cookieContainerProvider);
      // An infinite timeout lets long transfers finish, but a stalled server blocks this call
      // indefinitely.
      request.Timeout = System.Threading.Timeout.Infinite;
      // With null the request keeps whatever credentials the provider gave it.
      if (cred != null)
        request.Credentials = cred;

      WebResponse s3Response = null;
      try
      {
        s3Response = request.GetResponse();
      }
      catch (WebException wex)
      {
        throw FileHelper.GenerateServerError(wex);
      }

      using (s3Response)
      using (Stream stream = s3Response.GetResponseStream())
      {
        // Clearing discards headers and body already buffered, so the client gets only the copied
        // length and the file bytes.
        response.Clear();
        var responseLength = Convert.ToInt32(s3Response.Headers.Get("Content-Length"), System.Globalization.CultureInfo.InvariantCulture);
        response.Headers.Append("Content-Length", responseLength.ToString(System.Globalization.CultureInfo.InvariantCulture));

        const int size = 8192;
        var buffer = new byte[size];
        while (true)
        {
          int length = stream.Read(buffer, 0, size);
          // Read returns 0 only at end of stream; shorter reads are written with their actual
          // length.
          if (length == 0)
            break;

          response.Body.Write(buffer, 0, length);
        }
      }
    }
  }

}
