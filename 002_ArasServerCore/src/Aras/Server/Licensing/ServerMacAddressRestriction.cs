/*
 * Passes when no MAC address is configured; otherwise one of the server's addresses must match it,
 * as given or with hyphens removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Licensing
{
    internal class ServerMacAddressRestriction : IRestriction
    {
        private readonly string _restrictionMacAddress;
        private readonly IEnumerable<string> _serverMacAddresses;

        internal ServerMacAddressRestriction(IEnumerable<string> serverMacAddresses, string restrictionMacAddress)
        {
            _serverMacAddresses = serverMacAddresses;
            _restrictionMacAddress = restrictionMacAddress;
        }

        public bool Complete()
        {
            if (string.IsNullOrEmpty(_restrictionMacAddress))
            {
                return true;
            }
            // With a configured address but no server addresses, the check fails.
            if (_serverMacAddresses == null)
            {
                return false;
            }
            // Hyphens are removed only from the server's value, so a configured value without
            // separators matches a hyphenated server address, and the comparison is ordinal.
            return _serverMacAddresses.Any(serverMacAddress
                => string.Equals(serverMacAddress, _restrictionMacAddress, StringComparison.Ordinal)
                || string.Equals(serverMacAddress.Replace("-", string.Empty), _restrictionMacAddress, StringComparison.Ordinal));
        }
    }
}
