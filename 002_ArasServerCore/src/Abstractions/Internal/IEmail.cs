/*
 * Declares internal email operations: sending to an identity with plain and HTML bodies,
 * configuring SMTP to send a MailMessage with optional exception suppression, and two XML-driven
 * send routines that write into a response document.
 */
using System.Net.Mail;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Aras.Cryptography;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IEmail
    {
        void SendEmailToIdentity(string toIdentity, string subject, string plainBody, string htmlBody, string fromUser);

        void SetupSmtpMailServerAndSend(MailMessage msg, bool ignoreSmtpException = false);

        void SendEmailExternalImplementation(XmlDocument itemDom, XmlDocument responseDom);

        void SendEmailExInternal(XmlElement item, XmlElement email,
            string identityName, XmlDocument responseDom);
    }
}
