/*
 * Parses the Prefer request header into return, page-size and continue-on-error settings. Entries
 * are split on commas and then on '=', names are compared ignoring case, unknown names are
 * ignored, and a repeated name overwrites the earlier value. Without a header, or for a name never
 * given, Return is Representation, Maxpagesize is -1 and ContinueOnError is false.
 */
using System;
using System.Globalization;

namespace Aras.Server.Core.OData
{
    internal readonly struct Preferences : IPreferences
    {
        internal Preferences(string preferHeaderContent)
        {
            Return = ReturnPreference.Representation;
            Maxpagesize = -1;
            ContinueOnError = false;
            if (!string.IsNullOrWhiteSpace(preferHeaderContent))
            {
                foreach (string preference in preferHeaderContent.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] preferenceContent = preference.Split('=', StringSplitOptions.RemoveEmptyEntries);
                    string paramName = preferenceContent[0].Trim();
                    if (paramName.Equals("odata.maxpagesize", StringComparison.OrdinalIgnoreCase))
                    {
                        // int.Parse throws FormatException for a non-numeric size such as ten.
                        Maxpagesize = int.Parse(preferenceContent[1].Trim(), CultureInfo.InvariantCulture);
                    }
                    else if (paramName.Equals("return", StringComparison.OrdinalIgnoreCase))
                    {
                        // The value must name a ReturnPreference member, ignoring case, or
                        // Enum.Parse throws.
                        Return = (ReturnPreference)Enum.Parse(typeof(ReturnPreference), preferenceContent[1].Trim(), true);
                    }
                    else if (paramName.Equals("odata.continue-on-error", StringComparison.OrdinalIgnoreCase))
                    {
                        // Presence alone enables it, since the value after '=' is never read, so
                        // odata.continue-on-error=false also sets true.
                        ContinueOnError = true;
                    }
                }
            }
        }

        public ReturnPreference Return { get; }

        public int Maxpagesize { get; }

        public bool ContinueOnError { get; }
    }
}
