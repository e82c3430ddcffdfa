using System;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using Aras.IOM.OAuth;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Adds the authenticator's credentials to each request. A request refused for its token is
    /// sent once more with new credentials.
    /// </summary>
    public class AuthenticatedRequestSender : IRequestSender
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly IAuthenticator _authenticator;

        public AuthenticatedRequestSender(IAuthenticator authenticator)
        {
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            var credentials = new HttpRequestMessageProperty();
            _authenticator.PreAuthenticate(credentials);
            HttpResponseMessage response = await Client.SendAsync(WithHeaders(request, credentials), cancellationToken).ConfigureAwait(false);

            int unauthorized = (_authenticator as BearerTokenAuthenticator)?.ProtocolInfo.UnauthorizedStatusCode ?? 401;
            if ((int)response.StatusCode == unauthorized && request.Content == null)
            {
                response.Dispose();
                credentials = new HttpRequestMessageProperty();
                _authenticator.Authenticate(credentials);
                response = await Client.SendAsync(WithHeaders(request, credentials), cancellationToken).ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// A copy of the request (a request can be sent only once) with the credentials added.
        /// </summary>
        private static HttpRequestMessage WithHeaders(HttpRequestMessage request, HttpRequestMessageProperty credentials)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content };
            foreach (var header in request.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            foreach (string name in credentials.Headers.AllKeys)
            {
                copy.Headers.Remove(name);
                copy.Headers.TryAddWithoutValidation(name, credentials.Headers[name]);
            }

            return copy;
        }
    }
}
