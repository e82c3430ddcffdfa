/*
 * Reads the report server, user, domain and password from the Innovator/ReportingServices element
 * and decrypts the password. Without that element every property stays null; with it, a missing
 * child gives an empty string.
 */
using System.Xml;
using Aras.Cryptography;

namespace Aras.Server.Core.ConfigSections
{
    internal class ReportingServicesConfig
    {
        internal string ReportServer { get; }

        internal string User { get; }

        internal string Password { get; }

        internal string Domain { get; }

        internal ReportingServicesConfig(XmlNode config)
        {
            XmlNode xmlNode = config?.SelectSingleNode("/Innovator/ReportingServices");
            if (xmlNode == null)
            {
                return;
            }

            ReportServer = xmlNode.SelectSingleNode("ReportServer")?.InnerText ?? string.Empty;
            User = xmlNode.SelectSingleNode("User")?.InnerText ?? string.Empty;
            Domain = xmlNode.SelectSingleNode("Domain")?.InnerText ?? string.Empty;
            string encyptedPassword = xmlNode.SelectSingleNode("Password")?.InnerText ?? string.Empty;
            // Decrypt is called even when the Password child is missing, with an empty string as
            // its input.
            Password = ConfigDecryption.Decrypt(encyptedPassword);
        }
    }
}
