/*
 * Contract for setting up and sending a MailMessage, with a service-exception flag.
 */
using System.Net.Mail;

namespace Aras.Server.Core.Abstractions.Internal
{
  internal interface IEmailSender
  {
    void SetupAndSend(MailMessage msg, bool ignoreServiceException);
  }
}
