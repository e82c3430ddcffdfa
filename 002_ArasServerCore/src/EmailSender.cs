/*
 * Sends a MailMessage through an SmtpClient built from the injected SmtpServerConfig on each call
 * and disposed afterwards. SetupAndSend only forwards to TrySendEmail, which rethrows or swallows
 * SmtpException depending on its flag. Any other exception type propagates either way.
 * GetSmtpClient copies the config values onto the client and switches delivery to the IIS pickup
 * directory when the host is QUEUE in any letter case.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Mail;

namespace Aras.Server.Core
{
    internal class EmailSender : IEmailSender
    {
        private readonly SmtpServerConfig _smtpServerConfig;

        public EmailSender(SmtpServerConfig smtpServerConfig)
        {
            _smtpServerConfig = smtpServerConfig;
        }

        public void SetupAndSend(MailMessage msg, bool ignoreSmtpException)
        {
            TrySendEmail(msg, ignoreSmtpException);
        }

        private void TrySendEmail(MailMessage msg, bool ignoreSmtpException)
        {
            // A new client is created for each send and disposed when the method exits, whether
            // Send succeeds or throws.
            using var smtpCl = GetSmtpClient(_smtpServerConfig);

            try
            {
                smtpCl.Send(msg);
            }
            catch (SmtpException)
            {
                // With ignoreSmtpException true, SMTP failures are dropped and the caller can't
                // tell that the mail was not sent.
                if (!ignoreSmtpException)
                {
                    throw;
                }
            }
        }

        internal static SmtpClient GetSmtpClient(SmtpServerConfig config)
        {
            var host = config.SmtpServerHost;

            var result = new SmtpClient
            {
                Host = host,
                Port = config.SmtpServerPort,
                EnableSsl = config.IsSslEnabled,
                Credentials = GetCredential(config),
                DeliveryMethod = (SmtpDeliveryMethod)config.DeliveryMethod,
                PickupDirectoryLocation = config.PickupDirectoryLocation,
            };

            // The host is upper-cased with the invariant culture and compared ordinally, so
            // "queue" and "Queue" also match. The match overrides the configured DeliveryMethod.
            if (string.Equals(host.ToUpper(CultureInfo.InvariantCulture), "QUEUE", StringComparison.Ordinal))
            {
                result.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
            }

            return result;
        }

        private static NetworkCredential? GetCredential(SmtpServerConfig config)
        {
            var user = config.User;
            // Credentials are set only when User has non-whitespace text. A null or blank user
            // leaves Credentials null, and the configured Password is then unused.
            return !string.IsNullOrWhiteSpace(user) ? new NetworkCredential(user, config.Password) : null;
        }
    }
}
