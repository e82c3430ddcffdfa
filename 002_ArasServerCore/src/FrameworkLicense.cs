/*
 * Checks the framework license key from the server configuration and caches the outcome in static
 * fields, so every instance shares one result. Validate compares the configuration's unique
 * instance key with the cached one. On a match it only rethrows any stored error; otherwise it
 * resets the state, validates again, stores the key and then throws if an error was recorded.
 */
using System;
using System.Globalization;
using System.Reflection;
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal class FrameworkLicense : IFrameworkLicense
    {
        private static long _serverConfigKey;
        private static bool _containsError;
        private static string _errorDetails;
        private readonly IInnovatorServerConfig _serverConfig;

        public FrameworkLicense(IInnovatorServerConfig serverConfig)
        {
            _serverConfig = serverConfig;
        }

        public void Validate()
        {
            if (_serverConfigKey == _serverConfig.GetInstanceUniqueKey())
            {
                CheckForError();
                return;
            }

            Reset();

            ValidateLicenseConfig();

            // The key is stored only after validation finishes, so if License.Validate or
            // int.Parse throws, the next call validates again.
            _serverConfigKey = _serverConfig.GetInstanceUniqueKey();

            CheckForError();
        }

        private void ValidateLicenseConfig()
        {
            var licConfig = _serverConfig.GetLicenseConfig();

            if (string.IsNullOrEmpty(licConfig.Key))
            {
                SetError_MissingDerictive("lic_key");
            }

            // With lic_key missing, the key check is skipped and the stored message reads "Missing
            // lic_key directive in the control file."
            if (!_containsError)
            {
                string strCount = "Unlimited";

                // A MaxCount of zero or less becomes "Unlimited"; a MaxCount of 25 becomes "25".
                if (licConfig.MaxCount > 0)
                {
                    strCount = licConfig.MaxCount.ToString(CultureInfo.InvariantCulture);
                }

                var version = GetInnovatorVersion();
                var valid = License.Validate(new LicenseArgs()
                {
                    Version = int.Parse(version, CultureInfo.InvariantCulture),
                    CompanyName = licConfig.CompanyName,
                    Count = strCount,
                    Salt = licConfig.Salt,
                    LicenseType = licConfig.Type
                },
                    licConfig.Key);
                if (!valid)
                {
                    _containsError = true;
                    _errorDetails = "License Key is invalid.";
                }
            }
        }

        private static void SetError_MissingDerictive(string missingDerictive)
        {
            _containsError = true;
            _errorDetails = @"Missing " + missingDerictive + @" directive in the control file.";
        }

        private static void CheckForError()
        {
            if (_containsError)
            {
                throw new ServerConfigException(_errorDetails);
            }
        }

        internal static string GetInnovatorVersion()
        {
            // Appends "0" to the assembly's major version, so major 12 yields "120", which the
            // caller parses to the integer 120.
            return Assembly.GetExecutingAssembly().GetName().Version.Major.ToString(CultureInfo.InvariantCulture) + "0";
        }

        /// <summary>
        /// Clears the cached key and error, so the next Validate call runs the full license check.
        /// </summary>
        internal static void Reset()
        {
            _serverConfigKey = 0;
            _containsError = false;
            _errorDetails = string.Empty;
        }
    }
}
