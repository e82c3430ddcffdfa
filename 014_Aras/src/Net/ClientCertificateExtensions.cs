using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace Aras.Net
{
  internal static class ClientCertificateExtensions
  {
    /// <summary>
    /// An https binding authenticates with the client certificate when there is one; without a
    /// certificate the binding is left as it is.
    /// </summary>
    internal static void ConfigureClientCredentialType(this BasicHttpBinding binding, Uri url, X509Certificate2 clientCertificate)
    {
      if (clientCertificate != null && url.Scheme == Uri.UriSchemeHttps)
      {
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
      }
    }

    internal static void SetClientCertificate<TChannel>(this ClientBase<TChannel> client, Uri url, X509Certificate2 clientCertificate)
      where TChannel : class
    {
      if (clientCertificate != null && url.Scheme == Uri.UriSchemeHttps)
      {
        client.ClientCredentials.ClientCertificate.Certificate = clientCertificate;
      }
    }
  }
}
