/*
 * Sends a web request built by the caller's factory, with headers from the authenticator. The
 * first try uses PreAuthenticate. When its response carries the protocol's refused status, a fresh
 * request is built and sent with the new credentials from Authenticate. Only one retry is made; a
 * second refusal or any other failure reaches the caller.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel.Channels;
using Aras.IOM.OAuth;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Adds the authenticator's credentials to each request. A request refused for its credentials
    /// is made and sent once more with new ones.
    /// </summary>
    public class AuthenticatedRequestSender : IRequestSender
    {
        private readonly IAuthenticator _authenticator;

        public AuthenticatedRequestSender(IAuthenticator authenticator)
        {
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
        }

        public WebResponse GetResponse(Func<WebRequest> createRequest, Action<Stream> populateRequestStream)
        {
            try
            {
                // The caller passes a factory, not a request, because a WebRequest can be sent
                // only once; the retry needs a new request, and its body is written again.
                return Send(createRequest, populateRequestStream, false);
            }
            catch (WebException e) when (IsRefused(e))
            {
                return Send(createRequest, populateRequestStream, true);
            }
        }

        /// <summary>
        /// The status that means refused credentials is the protocol's (401, or 498).
        /// </summary>
        private bool IsRefused(WebException e)
        {
            // Only a BearerTokenAuthenticator carries a protocol: 498 for Rest498, otherwise 401,
            // which is also used for any other authenticator.
            int unauthorized = (_authenticator as BearerTokenAuthenticator)?.ProtocolInfo.UnauthorizedStatusCode ?? 401;
            // A WebException without an HTTP response, such as a connection failure, is not
            // treated as a refusal.
            return e.Response is HttpWebResponse response && (int)response.StatusCode == unauthorized;
        }

        private WebResponse Send(Func<WebRequest> createRequest, Action<Stream> populateRequestStream, bool newCredentials)
        {
            WebRequest request = createRequest();
            var credentials = new HttpRequestMessageProperty();
            if (newCredentials)
            {
                _authenticator.Authenticate(credentials);
            }
            else
            {
                _authenticator.PreAuthenticate(credentials);
            }

            // Copies every header the authenticator set, overwriting any header of the same name
            // that the factory set.
            foreach (string name in credentials.Headers.AllKeys)
            {
                request.Headers[name] = credentials.Headers[name];
            }

            if (populateRequestStream != null)
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    populateRequestStream(requestStream);
                }
            }

            return request.GetResponse();
        }
    }
}
