/*
 * Reads an optional IdentityListDbEnabled attribute from a config node into a read-only flag that
 * stays true unless the attribute equals "false" in any letter case.
 */
using System;
using System.Xml;

namespace Aras.Server.Core.ConfigSections
{
    internal class IdentityListManagementEnableConfig
    {
        public virtual bool IdentityListDbEnabled { get; } = true;
        /// <summary>
        /// Leaves the flag at its true default; the property is virtual so derived classes can
        /// supply it.
        /// </summary>
        protected IdentityListManagementEnableConfig() { }
        public IdentityListManagementEnableConfig(XmlNode xmlConfig)
        {
            if (xmlConfig == null)
            {
                return;
            }

            IdentityListDbEnabled = GetIdentityListDbEnabledValue(xmlConfig);
        }

        private static bool GetIdentityListDbEnabledValue(XmlNode xmlNode)
        {
            var identityListDbEnabledString = xmlNode.Attributes?["IdentityListDbEnabled"]?.Value;
            if (identityListDbEnabledString == null)
            {
                return true;
            }
            // "FALSE" gives false; "0" or "no" still give true.
            return !identityListDbEnabledString.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
    }
}
