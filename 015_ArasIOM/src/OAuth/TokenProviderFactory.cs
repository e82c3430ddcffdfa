/*
 * Makes impersonate token providers and calls the configuration accessor once for each provider
 * made. A change in configuration reaches providers made later but not ones already made.
 */
using System;
using Aras.IOM.ServerExtensions;

namespace Aras.IOM.OAuth
{
    public class TokenProviderFactory : ITokenProviderFactory
    {
        private readonly Func<OAuthClientConfiguration> _clientConfigurationAccessor;

        /// <summary>
        /// The client configuration is read when a token provider is made, not before.
        /// </summary>
        public TokenProviderFactory(Func<OAuthClientConfiguration> clientConfigurationAccessor)
        {
            _clientConfigurationAccessor = clientConfigurationAccessor ?? throw new ArgumentNullException(nameof(clientConfigurationAccessor));
        }

        public ITokenProvider CreateImpersonateTokenProvider(string tokenEndpoint, string userName, string database)
        {
            // A null configuration from the accessor makes the provider's constructor throw
            // ArgumentNullException, as does a null endpoint.
            return new ImpersonateTokenProvider(tokenEndpoint, userName, database, _clientConfigurationAccessor());
        }
    }
}
