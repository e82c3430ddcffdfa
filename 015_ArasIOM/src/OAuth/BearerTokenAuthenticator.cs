/*
 * Keeps one bearer token and writes it into a request's headers as an Authorization header.
 * PreAuthenticate reuses the stored token and fetches one from the provider only when none is
 * held. Authenticate always fetches and stores a new token, so a later PreAuthenticate sends the
 * refreshed one.
 */
using System;
using System.Net;
using System.ServiceModel.Channels;
using Aras.IOM.ServerExtensions;

namespace Aras.IOM.OAuth
{
    /// <summary>
    /// Sends a bearer token: the initial one while it lasts, then one from the token provider.
    /// </summary>
    public class BearerTokenAuthenticator : IAuthenticator
    {
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Null or empty until the first fetch when no initial token was given; replaced on each
        /// Authenticate.
        /// </summary>
        private string _token;

        public BearerTokenAuthenticator(string initialToken, ITokenProvider tokenProvider, ProtocolType protocolType)
        {
            _token = initialToken;
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            ProtocolInfo = new ProtocolInfo(protocolType);
        }

        /// <summary>
        /// Tells which HTTP status means the token was refused.
        /// </summary>
        public ProtocolInfo ProtocolInfo { get; }

        public void PreAuthenticate(HttpRequestMessageProperty request)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = NewToken();
            }

            SetHeader(request);
        }

        public void Authenticate(HttpRequestMessageProperty request)
        {
            _token = NewToken();
            SetHeader(request);
        }

        private string NewToken()
        {
            // Blocks until the provider's token arrives; an exception from the provider is
            // rethrown as is.
            return _tokenProvider.GetAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private void SetHeader(HttpRequestMessageProperty request)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
        }
    }
}
