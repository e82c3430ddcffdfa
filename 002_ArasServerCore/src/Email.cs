namespace Aras.Server.Core
{
    using System;
    using System.Net.Mail;
    using System.Xml;
    using Aras.Mediator;
    using Aras.Server.Core.Abstractions;
    using Aras.Server.Mailing.Abstractions.ApplyItem;
    using Aras.Server.Mailing.Abstractions.Internal.SendEmailIdentity;
    using Aras.Server.Mailing.Abstractions.Internal.SetupSmtpSendMail;
    using Aras.Server.Mailing.Abstractions.Internal.ValidateSendEmail;

    /// <summary>
    /// Every send is wrapped as an action and run by the action processor, so validation and
    /// delivery happen there, not in this class.
    /// </summary>
    public class Email : CCProxy, IEmail
    {
        private readonly IActionProcessor _actionProcessor;

        internal Email(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void SendEmailExternal(ref XmlDocument itemDom, ref XmlDocument responseDom)
        {
            _actionProcessor.Process(new SendEmail(itemDom, responseDom));
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void SendEmailEx(ref XmlElement item, ref XmlElement emailElem, string identityName, ref XmlDocument responseDom)
        {
            _actionProcessor.Process(new ValidateAndSendEmail(item, emailElem, identityName, responseDom));
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void SendEmailToIdentity(ref string toIdentity, ref string subject, ref string body, ref string fromUser)
        {
            // The HTML body is passed as an empty string, so only the plain body is sent. The last
            // argument is always null.
            _actionProcessor.Process(new SendEmailToIdentity(toIdentity, subject, body, string.Empty, fromUser, null));
        }

        /// <summary>
        /// Obsolete since 9.3 SP6. Do not use in core.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public void SendEmailToIdentityEx(ref string toIdentity, ref string subject, ref string plainBody, ref string htmlBody, ref string fromUser)
        {
            _actionProcessor.Process(new SendEmailToIdentity(toIdentity, subject, plainBody, htmlBody, fromUser, null));
        }

        /// <summary>
        /// This method and SetupSmtpMailServerAndSend build the same action with the flag set to
        /// false, so the two behave the same.
        /// </summary>
        [Obsolete("Obsolete starting from 9.3 SP5. Use SetupSmtpMailServerAndSend instead.", true)]
        public void setup_smtpmail_server_and_send(MailMessage msg)
        {
            _actionProcessor.Process(new SetupSmtpToSendMail(msg, false));
        }

        /// <summary>
        /// Sets up SMTP MailServer and sends mail message
        /// </summary>
        /// <param name="msg">MailMessage to send</param>
        public void SetupSmtpMailServerAndSend(MailMessage msg)
        {
            _actionProcessor.Process(new SetupSmtpToSendMail(msg, false));
        }
    }
}
