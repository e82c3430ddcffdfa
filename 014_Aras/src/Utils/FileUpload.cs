/*
 * Uploads a stream to a fixed URI by HTTP PUT. The constructor stores the target. UploadFile
 * rewinds the stream, builds the request with a per-instance cookie container, no timeout and
 * optional credentials, and copies the whole stream in 1024-byte chunks. It then closes the
 * response, rethrowing failures with the server's error text via FileHelper.
 */
using System;
using System.IO;
using System.Net;
using Aras.Net;

namespace Aras.Utils
{
  ///<summary>
  /// This class interacts with Aras Server as a client to upload files to Aras Vault
  /// via the HTTP PUT method.
  /// </summary>
  internal class FileUpload
  {
    private readonly Uri _uri;

    public FileUpload(Uri uri)
    {
       _uri = uri;
    }

    public void UploadFile(Stream file, ICredentials credentials)
    {
      // Rewinding sends the stream from its first byte even if it was read before; the stream must
      // support seeking.
      file.Seek(0, SeekOrigin.Begin);
      HttpWebRequest request;
      ICookieContainerProvider cookieContainerProvider = CookieContainerProviderFactory.GetPerInstanceCookieContainerProvider();
      request = (HttpWebRequest)ApplicationRequestProvider.Instance.GetWebRequest(_uri, cookieContainerProvider);
      request.Method = "PUT";
      // The WebDAV Overwrite header set to F asks the server not to replace an existing resource.
      request.Headers.Add("Overwrite", "F");
      request.Timeout = System.Threading.Timeout.Infinite;

      if (credentials != null)
      {
        request.Credentials = credentials;
      }

      // The request stream is disposed before GetResponse so the body is complete when the
      // response is awaited.
      using (Stream requestStream = request.GetRequestStream())
      {
        CopyStream(file, requestStream);
      }
      try
      {
        // The response is only closed; an error status surfaces as WebException instead.
        request.GetResponse().Close();
      }
      catch (WebException wex)
      {
        throw FileHelper.GenerateServerError(wex);
      }
    }

    private static void CopyStream(Stream inStream, Stream outStream)
    {
      var buffer = new byte[1024];

      while (true)
      {
        int read = inStream.Read(buffer, 0, buffer.Length);
        if (read <= 0)
        {
          break;
        }
        outStream.Write(buffer, 0, read);
      }
    }
  }
}
