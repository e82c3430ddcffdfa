/*
 * Holds the absolute agent service base address, which is set once by the constructor.
 */
using System;
using Aras.Server.Core;

namespace AgentService
{
    internal class AgentClientConfiguration
    {
        public AgentClientConfiguration(Uri agentServiceUrl)
        {
            AgentServiceUrl = agentServiceUrl;
        }

        internal Uri AgentServiceUrl { get; private set; }
    }
}
