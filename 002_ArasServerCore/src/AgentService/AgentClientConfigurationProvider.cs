/*
 * Builds the agent client configuration from the InnovatorToServiceAddress attribute of the
 * AgentService element in the server's XML configuration, reading it again on every call without
 * caching.
 */
using System;
using Aras.Server.Core;

namespace AgentService
{
    internal class AgentClientConfigurationProvider : IAgentClientConfigurationProvider
    {
        private readonly IInnovatorServerConfig _serverConfig;

        public AgentClientConfigurationProvider(IInnovatorServerConfig serverConfig)
        {
            this._serverConfig = serverConfig;
        }

        public AgentClientConfiguration GetAgentClientConfiguration()
        {
            Uri result;
            // A missing attribute yields null, which TryCreate rejects just like a relative or
            // malformed address, so all three end in UriFormatException.
            if (!Uri.TryCreate(_serverConfig.GetXmlConfig().SelectSingleNode("/Innovator/AgentService/@InnovatorToServiceAddress")?.InnerText,
                    UriKind.Absolute, out result))
            {
                throw new UriFormatException("Cannot parse AgentService url from InnovatorToServiceAddress attribute defined in InnovatorServerConfig.xml.");
            }

            return new AgentClientConfiguration(result);
        }
    }
}
