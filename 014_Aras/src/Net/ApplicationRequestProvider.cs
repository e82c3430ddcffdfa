using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Aras.Net
{
  /// <summary>
  /// Creates the outgoing web requests of the server (to the vault, the agent service, the
  /// conversion server) and the client certificate each one presents.
  /// </summary>
  internal sealed class ApplicationRequestProvider
  {
    internal static ApplicationRequestProvider Instance { get; } = new ApplicationRequestProvider();

    private ApplicationRequestProvider()
    {
    }

    /// <summary>
    /// An HTTP request for the URI whose cookies live in the provider's container.
    /// </summary>
    internal WebRequest GetWebRequest(Uri uri, ICookieContainerProvider cookieContainerProvider)
    {
      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.CookieContainer = cookieContainerProvider.CookieContainer;
      return request;
    }

    /// <summary>
    /// No client certificates are configured for outgoing requests, so there is none for any
    /// URL: null.
    /// </summary>
    internal X509Certificate2 GetClientCertificate(Uri url)
    {
      return null;
    }
  }
}
