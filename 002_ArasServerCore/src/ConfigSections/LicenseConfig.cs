/*
 * Reads license settings from attributes of the Innovator/License element and falls back to fixed
 * defaults for absent ones. The XPath expressions start with a slash, so they are evaluated from
 * the document root whichever node of the document is passed.
 */
using System.Xml;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.ConfigSections
{
    internal class LicenseConfig
    {
        internal int MaxCount { get; set; }

        internal string Type { get; set; }

        internal string Key { get; }

        internal string CompanyName { get; }

        internal string Salt { get; }

        internal LicenseConfig(XmlNode configNode)
        {
            // A null node leaves every property at its type default, null strings and MaxCount 0,
            // instead of the fallbacks applied below.
            if (configNode != null)
            {
                XmlNode nodeLicenseKey = configNode.SelectSingleNode("/Innovator/License/@lic_key");
                if (nodeLicenseKey != null)
                {
                    // Key has no fallback and stays null when lic_key is absent.
                    Key = nodeLicenseKey.InnerText;
                }

                XmlNode nodeLicenseType = configNode.SelectSingleNode("/Innovator/License/@lic_type");
                Type = "Unlimited";
                if (nodeLicenseType != null)
                {
                    Type = nodeLicenseType.InnerText;
                }

                CompanyName = string.Empty;
                XmlNode nodeLicenseCompany = configNode.SelectSingleNode("/Innovator/License/@company");
                if (nodeLicenseCompany != null)
                {
                    CompanyName = nodeLicenseCompany.InnerText;
                }

                Salt = string.Empty;
                XmlNode nodeLicenseSalt = configNode.SelectSingleNode("/Innovator/License/@act_key");
                if (nodeLicenseSalt != null)
                {
                    Salt = nodeLicenseSalt.InnerText;
                }

                // An absent lic_count means no limit, expressed as int.MaxValue.
                MaxCount = int.MaxValue;
                XmlNode nodeLicenseCount = configNode.SelectSingleNode("/Innovator/License/@lic_count");
                if (nodeLicenseCount != null)
                {
                    MaxCount = Conversions.ToInteger(nodeLicenseCount.InnerText);
                }
            }
        }
    }
}
