/*
 * Gets an access token for a named user and database. It posts an impersonate grant, with the
 * configured client id and secret, to the token endpoint and reads access_token from the JSON
 * reply. Nothing is cached, so every call makes a new request. One HttpClient is shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aras.IOM.ServerExtensions;

namespace Aras.IOM.OAuth
{
    /// <summary>
    /// Asks the token endpoint, as the server's client, for an access token of the named user and
    /// database. Each call asks for a new token.
    /// </summary>
    internal class ImpersonateTokenProvider : ITokenProvider
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _tokenEndpoint;
        private readonly string _userName;
        private readonly string _database;
        private readonly OAuthClientConfiguration _clientConfiguration;

        /// <summary>
        /// Only the endpoint and the configuration are required; a null user name or database is
        /// sent as an empty value.
        /// </summary>
        internal ImpersonateTokenProvider(string tokenEndpoint, string userName, string database, OAuthClientConfiguration clientConfiguration)
        {
            _tokenEndpoint = tokenEndpoint ?? throw new ArgumentNullException(nameof(tokenEndpoint));
            _userName = userName;
            _database = database;
            _clientConfiguration = clientConfiguration ?? throw new ArgumentNullException(nameof(clientConfiguration));
        }

        public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // A null client id or secret is also sent as an empty string, so the form always
            // carries all five fields.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "impersonate",
                ["client_id"] = _clientConfiguration.ClientId ?? string.Empty,
                ["client_secret"] = _clientConfiguration.ClientSecret ?? string.Empty,
                ["username"] = _userName ?? string.Empty,
                ["database"] = _database ?? string.Empty,
            });
            using (HttpResponseMessage response = await Client.PostAsync(_tokenEndpoint, form, cancellationToken).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    // Throws KeyNotFoundException when the reply has no access_token; a JSON null
                    // gives a null token.
                    return document.RootElement.GetProperty("access_token").GetString();
                }
            }
        }
    }
}
