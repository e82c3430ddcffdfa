/*
 * Represents a restriction that is met when the configured locale matches the locale reported by
 * the server environment, or when no locale is configured.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
    internal class ServerLocaleRestriction: IRestriction
    {
        private readonly string _serverLocale;
        private readonly IServerEnvironment _serverEnvironment;

        internal ServerLocaleRestriction(string serverLocale, IServerEnvironment serverEnvironment)
        {
            _serverLocale = serverLocale;
            _serverEnvironment = serverEnvironment;
        }

        public bool Complete()
        {
            // A null or empty configured locale means there is no locale constraint, so the
            // restriction is met on any server.
            if (string.IsNullOrEmpty(_serverLocale))
            {
                return true;
            }

            // The comparison ignores case, so "en-US" and "EN-us" are treated as equal.
            return string.Equals(_serverLocale, _serverEnvironment.GetServerLocale(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
