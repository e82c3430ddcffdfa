/*
 * Builds a Microsoft Graph client that authenticates with a client-secret credential against the
 * public Azure cloud. The tenant, client id and secret come from the SMTP server configuration,
 * and the injected HttpClient is used for transport.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;

namespace Aras.Server.Core
{
    internal class MicrosoftGraphServiceClientProvider : IMicrosoftGraphServiceClientProvider
    {
        private readonly SmtpServerConfig _smtpServerConfig;
        private readonly HttpClient _httpClient;

        public MicrosoftGraphServiceClientProvider(
            SmtpServerConfig smtpServerConfig,
            HttpClient httpClient)
        {
            _smtpServerConfig = smtpServerConfig;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Each call creates a new credential and a new client; only the HttpClient is shared
        /// between calls.
        /// </summary>
        public GraphServiceClient GetClient()
        {
            ClientSecretCredentialOptions options = new ClientSecretCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud,
            };

            var clientSecretCredential = new ClientSecretCredential(
                _smtpServerConfig.TenantId,
                _smtpServerConfig.ClientId,
                _smtpServerConfig.ClientSecret,
                options);

            var graphServiceClient = new GraphServiceClient(_httpClient, clientSecretCredential);

            return graphServiceClient;
        }
    }
}
