/*
 * Passes when no server name is configured; otherwise the current server name must match it,
 * ignoring case.
 */
using System;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
    internal class ServerNameRestriction : IRestriction
    {
        private readonly string _serverName;
        private readonly IServerEnvironment _serverEnvironment;

        internal ServerNameRestriction(string serverName, IServerEnvironment serverEnvironment)
        {
            _serverName = serverName;
            _serverEnvironment = serverEnvironment;
        }

        public bool Complete()
        {
            // An empty configured name places no restriction.
            if (string.IsNullOrEmpty(_serverName))
            {
                return true;
            }
            return string.Equals(_serverName, _serverEnvironment.GetServerName(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
