/*
 * Finds an OAuth token endpoint and protocol by fetching the OpenID discovery document of each
 * server address in order, returning the first one that downloads and parses. A server that fails
 * has its error collected and the next one is tried; an AggregateException is thrown only when all
 * fail. An optional dictionary holds parsed documents per discovery address, and either a fixed
 * HttpClient or one from the factory sends the requests.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aras.IOM.OAuth;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Reads each server's OpenID discovery document in turn and takes the first that answers.
    /// A document read once is kept in the cache under its address.
    /// </summary>
    public class DiscoveryDocumentResolver : IDiscoveryDocumentResolver
    {
        private const string DiscoveryPath = ".well-known/openid-configuration";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly HttpClient _client;
        private readonly IDictionary<string, object> _cache;

        public DiscoveryDocumentResolver(IHttpClientFactory httpClientFactory, HttpClient client = null, IDictionary<string, object> cache = null)
        {
            _httpClientFactory = httpClientFactory;
            _client = client;
            _cache = cache;
        }

        public async Task<DiscoveryDocument> ResolveDiscoveryDocumentAsync(IEnumerable<Uri> oauthServerUrls, CancellationToken cancellationToken = default)
        {
            if (oauthServerUrls == null)
            {
                throw new ArgumentNullException(nameof(oauthServerUrls));
            }

            var errors = new List<Exception>();
            foreach (Uri serverUrl in oauthServerUrls)
            {
                // The trailing slash is trimmed first, so addresses ending in /oauth and /oauth/
                // both give .../oauth/.well-known/openid-configuration.
                string address = serverUrl.ToString().TrimEnd('/') + "/" + DiscoveryPath;
                if (_cache != null && _cache.TryGetValue(address, out object cached) && cached is DiscoveryDocument cachedDocument)
                {
                    return cachedDocument;
                }

                try
                {
                    // Without a fixed client, the factory is asked for a new one on each attempt.
                    HttpClient client = _client ?? _httpClientFactory.CreateClient();
                    string json = await client.GetStringAsync(address, cancellationToken).ConfigureAwait(false);
                    DiscoveryDocument document = Parse(json);
                    if (_cache != null)
                    {
                        _cache[address] = document;
                    }

                    return document;
                }
                catch (Exception e) when (e is HttpRequestException || e is JsonException || e is KeyNotFoundException)
                {
                    errors.Add(e);
                }
            }

            // An empty address list reaches here with no inner exceptions.
            throw new AggregateException("No OAuth server gave a discovery document.", errors);
        }

        /// <summary>
        /// An unauthorized_status_code of 498 in the document means the Rest498 protocol; any other
        /// or none means Rest401.
        /// </summary>
        private static DiscoveryDocument Parse(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement root = document.RootElement;
                string tokenEndpoint = root.GetProperty("token_endpoint").GetString();
                // Only a JSON number counts here: "498" written as a string gives Rest401.
                var protocolType = root.TryGetProperty("unauthorized_status_code", out JsonElement code)
                    && code.ValueKind == JsonValueKind.Number && code.GetInt32() == 498
                    ? ProtocolType.Rest498
                    : ProtocolType.Rest401;
                return new DiscoveryDocument(tokenEndpoint, new ProtocolInfo(protocolType));
            }
        }
    }
}
