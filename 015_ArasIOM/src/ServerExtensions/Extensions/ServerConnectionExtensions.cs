using Aras.IOM.OAuth;
using Aras.IOM.ServerExtensions.Authentication;

namespace Aras.IOM.ServerExtensions.Extensions
{
    public static class ServerConnectionExtensions
    {
        /// <summary>
        /// Makes the connection send its vault requests with a bearer token: the given one first,
        /// then ones from the token provider.
        /// </summary>
        public static void SetAuthenticatedRequestSender(this ServerConnectionBase connection, ITokenProvider tokenProvider, ProtocolType protocolType, string token)
        {
            connection.RequestSender = new AuthenticatedRequestSender(new BearerTokenAuthenticator(token, tokenProvider, protocolType));
        }
    }
}
