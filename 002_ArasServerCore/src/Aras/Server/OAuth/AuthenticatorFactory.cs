using Aras.IOM;
using Aras.IOM.OAuth;
using Microsoft.Extensions.Caching.Memory;
using System;

namespace Aras.Server.OAuth
{
    /// <summary>
    /// The factory to create authenticators for impersonating users in OAuth environment.
    /// </summary>
    internal class AuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly IDiscoveryDocumentProvider _discoveryDocumentProvider;
        private readonly ITokenProviderFactory _tokenProviderFactory;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorFactory"/> class.
        /// </summary>
        /// <param name="discoveryDocumentProvider">The discovery document provider.</param>
        /// <param name="tokenProviderFactory">The token provider factory.</param>
        /// <param name="cache">The cache.</param>
        /// <exception cref="System.ArgumentNullException">discoveryDocumentProvider
        /// or
        /// tokenProviderFactory
        /// or
        /// cache</exception>
        public AuthenticatorFactory(IDiscoveryDocumentProvider discoveryDocumentProvider, ITokenProviderFactory tokenProviderFactory, IMemoryCache cache)
        {
            _discoveryDocumentProvider = discoveryDocumentProvider ?? throw new ArgumentNullException(nameof(discoveryDocumentProvider));
            _tokenProviderFactory = tokenProviderFactory ?? throw new ArgumentNullException(nameof(tokenProviderFactory));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Creates an authenticator to impersonate a user.
        /// </summary>
        /// <param name="userName">User name for impersonation.</param>
        /// <param name="database">Database.</param>
        /// <param name="initialToken">Initial OAuth access token.</param>
        /// <returns>The authenticator for impersonation.</returns>
        public IAuthenticator CreateImpersonateAuthenticator(string userName, string database, string initialToken)
        {
            IAuthenticator result;
            // The discovery document is fetched on every call, even on a cache hit, because its
            // token endpoint is part of the key.
            var documentResponse = _discoveryDocumentProvider.GetDiscoveryDocument();
            string cacheKey = null;
            bool emptyInitialToken = string.IsNullOrEmpty(initialToken);

            if (emptyInitialToken)
            {
                // Only token-less requests share a cached authenticator; keying by user, database
                // and token endpoint keeps different endpoints from sharing one entry.
                cacheKey = GetCacheKey(userName, database, documentResponse.TokenEndpoint);
                result = _cache.Get(cacheKey) as IAuthenticator;

                if (result != null)
                {
                    return result;
                }
            }

            var tokenProvider = _tokenProviderFactory.CreateImpersonateTokenProvider(documentResponse.TokenEndpoint, userName, database);
            var protocolType = documentResponse.ProtocolType;

            // The authenticator is built from the caller's initial token, which may be null or
            // empty when none was supplied.
            result = new BearerTokenAuthenticator(initialToken, tokenProvider, protocolType);

            // An authenticator built from a caller's own token is never cached, so it is not
            // handed to later callers.
            if (emptyInitialToken)
            {
                // The entry is stored with no expiration, so it stays until the cache evicts it.
                // Two concurrent misses may each build one; the last Set wins.
                _cache.Set(cacheKey, result);
            }

            return result;
        }

        private static string GetCacheKey(string userName, string database, string tokenEndpoint)
        {
            // Upper-casing all three parts makes the key case-insensitive, so "Admin|Db1|..." and
            // "admin|db1|..." hit the same entry. A null user name or database throws here.
            string[] components = new[] { userName.ToUpperInvariant(), database.ToUpperInvariant(), tokenEndpoint.ToUpperInvariant() };

            return string.Join("|", components);
        }
    }
}
