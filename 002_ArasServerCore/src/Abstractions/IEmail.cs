/*
 * Declares e-mail sending: XML-driven sends that fill a response document, identity-addressed
 * sends with a plain body or plain and HTML bodies, and sending a prepared MailMessage through
 * SMTP.
 */
using System.Xml;
using System.Net.Mail;

namespace Aras.Server.Core.Abstractions
{
    public interface IEmail
    {
        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void SendEmailExternal(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void SendEmailEx(ref XmlElement item, ref XmlElement emailElem, string identityName, ref XmlDocument responseDom);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void SendEmailToIdentity(ref string toIdentity, ref string subject, ref string body, ref string fromUser);

        [System.Obsolete("Obsolete since 9.3 SP6.", false)]
        void SendEmailToIdentityEx(ref string toIdentity, ref string subject, ref string plainBody, ref string htmlBody, ref string fromUser);

        /// <summary>
        /// The true flag makes any call to this member a compile error.
        /// </summary>
        [System.Obsolete("Obsolete since 9.3 SP5. Use SetupSmtpMailServerAndSend instead.", true)]
        void setup_smtpmail_server_and_send(MailMessage msg);

        /// <summary>
        /// The only member here not marked obsolete.
        /// </summary>
        void SetupSmtpMailServerAndSend(MailMessage msg);
    }
}
