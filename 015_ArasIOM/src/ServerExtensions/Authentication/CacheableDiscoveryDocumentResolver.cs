/*
 * Puts a cache in front of another discovery document resolver. The answer for a list of server
 * addresses is stored in a dictionary the caller supplies, and later calls with the same list get
 * it back. With no dictionary, every call passes straight through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aras.IOM.OAuth;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Keeps the document resolved for a list of server addresses, so the list is resolved once.
    /// Without a cache every call goes to the inner resolver.
    /// </summary>
    public class CacheableDiscoveryDocumentResolver : IDiscoveryDocumentResolver
    {
        private readonly IDiscoveryDocumentResolver _resolver;
        private readonly IDictionary<string, object> _cache;

        public CacheableDiscoveryDocumentResolver(IDiscoveryDocumentResolver resolver, IDictionary<string, object> cache = null)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _cache = cache;
        }

        public async Task<DiscoveryDocument> ResolveDiscoveryDocumentAsync(IEnumerable<Uri> oauthServerUrls, CancellationToken cancellationToken = default)
        {
            var urls = oauthServerUrls?.ToList() ?? throw new ArgumentNullException(nameof(oauthServerUrls));
            // The key depends on order, so the lists a,b and b,a are cached apart. If the same
            // dictionary is given to DiscoveryDocumentResolver, the prefix keeps these keys apart
            // from its per-address ones.
            string key = "resolved|" + string.Join("|", urls);
            // A stored null or non-document value fails the type test, so the inner resolver is
            // asked again.
            if (_cache != null && _cache.TryGetValue(key, out object cached) && cached is DiscoveryDocument document)
            {
                return document;
            }

            document = await _resolver.ResolveDiscoveryDocumentAsync(urls, cancellationToken).ConfigureAwait(false);
            if (_cache != null)
            {
                _cache[key] = document;
            }

            return document;
        }
    }
}
