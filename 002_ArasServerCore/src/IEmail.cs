using System.Xml;

using Aras.Server.Core.CustomActions.Email;
using System.Net.Mail;

namespace Aras.Server.Core
{
    /// <summary>
    /// interface for Email module.
    /// </summary>
    internal interface IEmail
    {
        /// <summary>
        /// Sends to an identity; there is one plain-text body and one HTML body.
        /// </summary>
        void SendEmailToIdentity(string toIdentity, string subject, string plainBody, string htmlBody, string fromUser);
        /// <summary>
        /// When ignoreSmtpException is true, SMTP errors may be suppressed; by default they are
        /// not.
        /// </summary>
        void SetupSmtpMailServerAndSend(MailMessage msg, bool ignoreSmtpException = false);
        void SendEmailExternalImplementation(XmlDocument itemDom, XmlDocument responseDom);
        /// <summary>
        /// The method declares variables for email buildup and gets all needed information about it, for example "priority,delivery type,recipients". 
        /// </summary>
        /// <param name="item">an item element which contains email "source_id" as other message item and item for event/method execution on which sending should be done"</param>
        /// <param name="email">the email's element</param>
        /// <param name="identityName">the email's identity name</param>
        /// <param name="responseDom">the responce document</param>
        void SendEmailExInternal(XmlElement item, XmlElement email, string identityName, XmlDocument responseDom);
    }
}
