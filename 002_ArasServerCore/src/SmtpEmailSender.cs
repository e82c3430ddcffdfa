/*
 * Sends a MailMessage synchronously through an SmtpClient built from SmtpServerConfig. A new
 * client is created and disposed for every send. SmtpException is swallowed only when the caller
 * asks for it; other exceptions always propagate.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;

namespace Aras.Server.Core
{
    internal class SmtpEmailSender : IEmailSender
    {
        private readonly SmtpServerConfig _smtpServerConfig;

        public SmtpEmailSender(SmtpServerConfig smtpServerConfig)
        {
            _smtpServerConfig = smtpServerConfig;
        }

        public void SetupAndSend(MailMessage msg, bool ignoreServiceException)
        {
            TrySendEmail(msg, ignoreServiceException);
        }

        private void TrySendEmail(MailMessage msg, bool ignoreSmtpException)
        {
            using (SmtpClient client = GetSmtpClient(_smtpServerConfig))
            {
                try
                {
                    // Send blocks until the server accepts or rejects the message, so the caller
                    // sees failures right away.
                    client.Send(msg); // work in sync mode
                }
                catch (SmtpException)
                {
                    if (!ignoreSmtpException)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Host, port, SSL, credentials, delivery method and pickup directory all come from the
        /// config. The numeric DeliveryMethod value is cast directly to SmtpDeliveryMethod.
        /// </summary>
        internal static SmtpClient GetSmtpClient(SmtpServerConfig config)
        {
            string host = config.SmtpServerHost;
            var smtpClient = new SmtpClient
            {
                Host = host,
                Port = config.SmtpServerPort,
                EnableSsl = config.IsSslEnabled,
                Credentials = GetCredential(config),
                DeliveryMethod = (SmtpDeliveryMethod)config.DeliveryMethod,
                PickupDirectoryLocation = config.PickupDirectoryLocation,
            };

            // A host named QUEUE in any letter case, such as 'queue', overrides the configured
            // delivery method with the IIS pickup directory.
            if (String.Equals(host.ToUpper(CultureInfo.InvariantCulture), "QUEUE", StringComparison.Ordinal))
            {
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
            }

            return smtpClient;
        }

        private static NetworkCredential GetCredential(SmtpServerConfig config)
        {
            string user = config.User;
            // A blank or whitespace user name leaves Credentials null, so the client sends no
            // explicit credentials.
            if (string.IsNullOrWhiteSpace(user))
            {
                return null;
            }

            return new NetworkCredential(user, config.Password);
        }
    }
}
