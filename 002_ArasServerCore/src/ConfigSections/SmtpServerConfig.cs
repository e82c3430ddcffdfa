/*
 * Exposes attributes of an SMTP configuration node as typed settings, reading the node again on
 * every property access. Password is decrypted on every access as well. Absent or unparseable
 * values fall back to a loopback host, port 25, SSL off and network delivery. User, pickup
 * directory and the client credential settings have no fallback and are null when absent.
 */
using System.Net.Mail;
using System.Xml;
using Aras.Cryptography;

namespace Aras.Server.Core.ConfigSections
{
    internal class SmtpServerConfig
    {
        private const int DefaultPort = 25;
        private const string DefaultHost = "127.0.0.1"; //IPv4 Loopback
        private readonly XmlNode _config;

        internal SmtpServerConfig(XmlNode config)
        {
            _config = config;
        }

        /// <summary>
        /// Whitespace-only values count as absent and give the loopback address.
        /// </summary>
        internal string SmtpServerHost => _config.Attributes["SMTPServer"]?.Value is { } value
            && !string.IsNullOrWhiteSpace(value)
                ? value
                : DefaultHost;

        internal int SmtpServerPort
        {
            get
            {
                string value = _config.Attributes["SMTPServerPort"]?.Value;
                // Non-numeric text such as "abc" gives port 25; any integer is returned as it is,
                // including 0 or one above 65535.
                return int.TryParse(value, out int port) ? port : DefaultPort;
            }
        }
        
        internal string User => _config.Attributes["user"]?.Value;
        
        internal string Password
        {
            get
            {
                string encyptedPassword = _config.Attributes["password"]?.Value;
                return ConfigDecryption.Decrypt(encyptedPassword);
            }
        }
                
        internal bool IsSslEnabled
        {
            get
            {
                string isSslEnabled = _config.Attributes["enableSsl"]?.Value;
                // bool.TryParse ignores letter case, so "True" enables SSL, while "1" or "yes"
                // leave it off.
                return bool.TryParse(isSslEnabled, out bool result) && result;
            }
        }

        internal MailDeliveryMethod DeliveryMethod
        {
            get
            {
                string deliveryMethod = _config?.Attributes["deliveryMethod"]?.Value;
                // The parse ignores case, so "specifiedpickupdirectory" selects
                // SpecifiedPickupDirectory; an absent or unrecognized value gives Network.
                if (System.Enum.TryParse(deliveryMethod, true, out MailDeliveryMethod result))
                {
                    return result;
                }

                return MailDeliveryMethod.Network;
            }
        }
        
        internal string PickupDirectoryLocation => _config.Attributes["pickupDirectoryLocation"]?.Value;

        internal string ClientId => _config.Attributes["clientId"]?.Value;

        internal string TenantId => _config.Attributes["tenantId"]?.Value;

        internal string ClientSecret => _config.Attributes["clientSecret"]?.Value;
    }
}
