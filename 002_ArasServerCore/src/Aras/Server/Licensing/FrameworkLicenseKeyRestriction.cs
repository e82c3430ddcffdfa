/*
 * Passes when no framework key is configured; otherwise the server's framework license key must
 * equal it, ignoring case.
 */
using System;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Licensing
{
    internal class FrameworkLicenseKeyRestriction : IRestriction
    {
        private readonly string _frameworkLicenseKey;
        private readonly IVariables _innovatorVariables;

        internal FrameworkLicenseKeyRestriction(string frameworkLicenseKey, IVariables innovatorVariables)
        {
            _frameworkLicenseKey = frameworkLicenseKey;
            _innovatorVariables = innovatorVariables;
        }

        public bool Complete()
        {
            // An empty configured key places no restriction.
            if (string.IsNullOrEmpty(_frameworkLicenseKey))
            {
                return true;
            }

            return string.Equals(_frameworkLicenseKey, _innovatorVariables.GetFrameworkLicenseKey(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
