/*
 * Supplies the OAuth discovery document for this server. The OAuth server URLs come from the
 * server config, pass through the environment's URL transform and become Uris. They are then
 * handed to a resolver that fetches the document over HTTP. That fetching resolver is wrapped by a
 * caching resolver, and both receive the same cache dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.OAuth
{
    internal class InternalDiscoveryDocumentProvider : Aras.IOM.OAuth.IDiscoveryDocumentProvider
    {
        private readonly Aras.IOM.ServerExtensions.Authentication.IOAuthServerUrlsProvider _oauthServerUrlsProvider;
        private readonly Aras.IOM.ServerExtensions.Authentication.IDiscoveryDocumentResolver _discoveryDocumentResolver;

        public InternalDiscoveryDocumentProvider(IServerEnvironment serverEnvironment, IHttpClientFactory httpClientFactory)
            : this(serverEnvironment, httpClientFactory, null, null)
        {
        }

        /// <summary>
        /// The optional client and cache reach the inner resolver; the public constructor passes
        /// null for both.
        /// </summary>
        internal InternalDiscoveryDocumentProvider(
            IServerEnvironment serverEnvironment,
            IHttpClientFactory httpClientFactory,
            HttpClient? client = null,
            IDictionary<string, object?>? cache = null)
        {
            _oauthServerUrlsProvider = new InternalOAuthServerUrlsProvider(serverEnvironment);
            _discoveryDocumentResolver = new Aras.IOM.ServerExtensions.Authentication.CacheableDiscoveryDocumentResolver(
                                new Aras.IOM.ServerExtensions.Authentication.DiscoveryDocumentResolver(httpClientFactory, client, cache),
                                cache);
        }

        /// <summary>
        /// Both awaits use ConfigureAwait(false), so their continuations do not resume on the
        /// caller's synchronization context.
        /// </summary>
        public async Task<Aras.IOM.OAuth.DiscoveryDocument> GetDiscoveryDocumentAsync(CancellationToken cancellationToken = default)
        {
            var urls = await _oauthServerUrlsProvider.GetOAuthServerUrlsAsync(cancellationToken).ConfigureAwait(false);
            return await _discoveryDocumentResolver.ResolveDiscoveryDocumentAsync(urls, cancellationToken).ConfigureAwait(false);
        }
    }

    internal class InternalOAuthServerUrlsProvider : Aras.IOM.ServerExtensions.Authentication.IOAuthServerUrlsProvider
    {
        private readonly IServerEnvironment _serverEnvironment;

        internal InternalOAuthServerUrlsProvider(IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        /// <summary>
        /// GetOAuthServerUrls runs at once, but the Select steps are deferred: TransformUrl and new
        /// Uri run only when the result is enumerated. A malformed URL therefore throws
        /// UriFormatException at enumeration, not here.
        /// </summary>
        public Task<IEnumerable<Uri>> GetOAuthServerUrlsAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_serverEnvironment.ServerConfig.GetOAuthServerUrls()
                .Select(oauthServerUrl => _serverEnvironment.TransformUrl(oauthServerUrl.Value))
                .Select(transformedUrl => new Uri(transformedUrl)));
        }
    }
}
