/*
 * Sends templated e-mail to Innovator identities. An incoming request item carries an identity
 * name and an EMail Message item, and SendEmailExternalImplementation hands both to
 * SendEmailExInternal. That method resolves the sender's login, optionally runs the message's
 * query string as AML, substitutes the result items into the subject and bodies, and calls
 * SendEmailToIdentity. The recursive helper mails alias identities directly and walks the members
 * of other identities, with a shared Hashtable preventing repeat visits.
 * SetupSmtpMailServerAndSend then skips the message, writes it to a temp file, or validates the
 * license and passes it to the injected IEmailSender, rolling back transactions if sending fails.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Core.SoapActions;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class EmailInternal : IEmail
    {
        private readonly IInnovatorContext _contextII;
        private readonly IGetItem _getItem;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IErrorLookup _errorLookup;
        private readonly ITransformation _transformation;
        private readonly IIdentityModule _identityModule;
        private readonly IApplyAml _applyAml;
        private readonly IGuidModule _guid;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IFrameworkLicense _frameworkLicense;
        private readonly ITransactionManager _transactionManger;
        private readonly ILogger<EmailInternal> _logger;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        private readonly IEmailSender _emailSender;

        public EmailInternal(
            IInnovatorContext contextII,
            IGetItem getItem,
            ILogonUserInfo logonUserInfo,
            IErrorLookup errorLookup,
            ITransformation transformation,
            IIdentityModule identityModule,
            IApplyAml applyAml,
            IGuidModule guid,
            IServerEnvironment serverEnvironment,
            IFrameworkLicense frameworkLicense,
            ITransactionManager transactionManager,
            ILogger<EmailInternal> logger,
            ISoapActionNameTransformer soapActionNameTransformer,
            IEmailSender emailSender)
        {
            _contextII = contextII;
            _getItem = getItem;
            _logonUserInfo = logonUserInfo;
            _errorLookup = errorLookup;
            _transformation = transformation;
            _identityModule = identityModule;
            _applyAml = applyAml;
            _guid = guid;
            _serverEnvironment = serverEnvironment;
            _frameworkLicense = frameworkLicense;
            _transactionManger = transactionManager;
            _logger = logger;
            _soapActionNameTransformer = soapActionNameTransformer;
            _emailSender = emailSender;
        }

        public void SendEmailExternalImplementation(XmlDocument itemDom, XmlDocument responseDom)
        {
            XmlElement itemNode = Soap.GetNotNullRequestItem(itemDom, _errorLookup);

            // Get identity name
            string identityName = BaseXml.GetNodeElement(itemNode, "___aras_email_identity_name___");
            // Input errors are reported by writing a fault into responseDom and returning, not by
            // throwing, so callers must inspect the response.
            if (identityName == null)
            {
                string message = _errorLookup.Lookup("SendEmail_identityNotInDom");
                Soap.SetErrorMessage(responseDom,
                    FaultCodes.Aras_GeneralServerFault,
                    message,
                    "Identity name not found in Dom");
                return;
            }

            // Get email
            XmlElement emailNode = (XmlElement)itemNode.SelectSingleNode("___aras_email_item___/Item[@type='EMail Message']");
            if (emailNode == null)
            {
                string message = _errorLookup.Lookup("SendEmail_emailNotInDom");
                Soap.SetErrorMessage(responseDom,
                    FaultCodes.Aras_GeneralServerFault,
                    message,
                    "EMail Message not found in Dom");
                return;
            }

            // The email wrapper is detached here, so the item that is later imported as template
            // context holds only its own properties.
            itemNode.RemoveChild(itemNode.SelectSingleNode("___aras_email_item___"));

            SendEmailExInternal(itemNode, emailNode, identityName, responseDom);
        }

        /// <summary>
        /// Builds the template context and sends the message. The context is either the result
        /// items of running query_string as AML or, when there is no query string, the request item
        /// itself.
        /// </summary>
        public void SendEmailExInternal(XmlElement item, XmlElement email, string identityName, XmlDocument responseDom)
        {
            XmlDocument queryDom = BaseXml.CreateNewXMLDocument();

            // Process body and subject as templates.
            string subjectStr = BaseXml.GetNodeElement(email, "subject");
            string bodyStr = BaseXml.GetNodeElement(email, "body_plain");
            string htmlBodyStr = BaseXml.GetNodeElement(email, "body_html");
            string fromUserStr = BaseXml.GetNodeElement(email, "from_user");
            string queryStr = BaseXml.GetNodeElement(email, "query_string");

            // from_user holds an id; look up the login_name and pass it instead
            IInnovatorDatabase db = _transactionManger.InnovatorDatabase;
            InnovatorDBCommandParameterCollection commandParameters = new InnovatorDBCommandParameterCollection()
            {
                {
                    "@id", InnovatorDataType.item_, fromUserStr
                },
            };
            string sql = "SELECT login_name FROM " + db.GetTableName("USER") + " WHERE id=@id";
            IInnovatorDataSet ids = db.ExecuteSelectCommand(sql, commandParameters);
            // If no user row matches the id, a fault is written and nothing is sent. A row whose
            // login_name is null leaves the id value in fromUserStr.
            if (!ids.Eof)
            {
                if (!ids.IsNull("login_name"))
                {
                    fromUserStr = ids.GetValue<string>("login_name");
                }
            }
            else
            {
                string message = _errorLookup.Lookup("SendEmail_UserNotFound");
                Soap.SetErrorMessage(responseDom,
                    FaultCodes.Aras_GeneralServerFault,
                    message,
                    "Sender User " + fromUserStr + "not found");
                return;
            }

            // The query string is itself a template: it is substituted against the request item
            // wrapped in an AML root, and queryDom is then reset for the context items.
            if (!string.IsNullOrEmpty(queryStr))
            {
                XmlHelper.LoadXml(queryDom, "<AML />");
                queryDom.DocumentElement.AppendChild(queryDom.ImportNode(item, true));
                queryStr = _transformation.Substitution(queryStr, true, "AML", queryDom.DocumentElement);
            }

            // Resets queryDom to an empty AML root, so it holds only the items chosen as context
            // below.
            XmlHelper.LoadXml(queryDom, "<AML />");

            if (!string.IsNullOrEmpty(queryStr))
            {
                XmlDocument q_Aml = BaseXml.CreateNewXMLDocument();
                XmlDocument q_Result = BaseXml.CreateNewXMLDocument();
                XmlHelper.LoadXml(q_Aml, "<AML>" + queryStr + "</AML>");
                // Any fault from the expanded query aborts with a fault response. Otherwise every
                // Result/Item is copied into the context, and a query with zero results leaves the
                // context as an empty AML root.
                _applyAml.Apply(q_Aml, q_Result);
                if (Soap.HasNonZeroFault(q_Result))
                {
                    string message = _errorLookup.Lookup("SendEmail_ApplyQStringFailed");
                    Soap.SetErrorMessage(responseDom, FaultCodes.Aras_GeneralServerFault, message);
                    return;
                }
                else
                {
                    foreach (XmlElement resultItem in q_Result.SelectNodes("//Result/Item"))
                    {
                        queryDom.DocumentElement.AppendChild(queryDom.ImportNode(resultItem, true));
                    }
                }
            }
            else
            {
                queryDom.DocumentElement.AppendChild(queryDom.ImportNode(item, true));
            }

            // Only non-empty texts are substituted, and all three use the same context, so their
            // field references resolve against the same items.
            if (!string.IsNullOrEmpty(htmlBodyStr))
            {
                htmlBodyStr = _transformation.Substitution(htmlBodyStr, true, "AML", queryDom.DocumentElement);
            }

            if (!string.IsNullOrEmpty(bodyStr))
            {
                bodyStr = _transformation.Substitution(bodyStr, true, "AML", queryDom.DocumentElement);
            }

            if (!string.IsNullOrEmpty(subjectStr))
            {
                subjectStr = _transformation.Substitution(subjectStr, true, "AML", queryDom.DocumentElement);
            }

            // The name used to look up recipients is whatever the identity module maps the given
            // name to, given the request item.
            identityName = _identityModule.GetSystemIdentity(identityName, item);

            SendEmailToIdentity(identityName, subjectStr, bodyStr, htmlBodyStr, fromUserStr);

            // An Ok response is written even when the recipient lookups found nobody to mail,
            // because the helper returns silently on most lookup gaps.
            Soap.MakeResponseMessage(
                responseDom,
                "Ok.",
                _contextII.GetDecodedHeader("SOAPACTION"),
                _soapActionNameTransformer);
        }

        /// <summary>
        /// Each call starts with a fresh visited set, so within one call each identity name is
        /// processed at most once.
        /// </summary>
        public void SendEmailToIdentity(string toIdentity, string subject, string plainBody, string htmlBody, string fromUser)
        {
            Hashtable dict = new Hashtable();
            SendEmailToIdentity_internal(toIdentity, subject, plainBody, htmlBody, fromUser, dict);
        }

        /// <summary>
        /// Looks up the sender's email and then the target identity. An identity with is_alias
        /// equal to 1 gets one message at its user's address. Any other identity is treated as a
        /// group whose member identities are visited recursively with the same arguments.
        /// </summary>
        private void SendEmailToIdentity_internal(
            string to_identity,
            string subject,
            string body,
            string html_body,
            string from_user,
            Hashtable dict)
        {
            // The visited set stops cycles in group membership and repeat sends through nested
            // groups. It is keyed by name and compared with case-sensitive string equality.
            if (dict.Contains(to_identity))
            {
                // We have seen this identity already...
                return;
            }

            dict.Add(to_identity, to_identity);

            XmlDocument request = null;
            XmlDocument res = null;

            res = BaseXml.CreateNewXMLDocument();

            request = BaseXml.CreateNewXMLDocument();

            // Find the email of the sender..
            XmlElement item = request.CreateElement("Item");
            request.AppendChild(item);
            item.SetAttribute("type", "User");
            item.SetAttribute("select", "email,first_name,last_name");

            // With no from_user, the logged-on user is the sender; otherwise the sender is matched
            // by login_name.
            if (String.IsNullOrEmpty(from_user))
            {
                item.SetAttribute("id", _logonUserInfo.ArasUserId);
            }
            else
            {
                XmlItem.SetItemProperty(item, "login_name", from_user);
            }

            _getItem.GetItem(request, res);

            XmlElement user = (XmlElement)(object)res.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='User']");
            // A missing sender user or sender email ends this identity silently. The sender lookup
            // repeats at every recursion level.
            if (user == null)
            {
                return;
            }

            string from = BaseXml.GetNodeElement(user, "email");
            if (String.IsNullOrEmpty(from))
            {
                return;
            }

            // The display name is first and last name joined by a space; for example, 'Ann' and
            // 'Lee' give 'Ann Lee'.
            string from_name = BaseXml.GetNodeElement(user, "first_name") + " " + BaseXml.GetNodeElement(user, "last_name");

            // Both documents are reused, and clearing them lets the new Item become the document
            // element.
            request.RemoveAll();
            res.RemoveAll();

            // Look for the identity...
            item = (XmlElement)request.AppendChild(request.CreateElement("Item"));
            item.SetAttribute("type", "Identity");
            item.SetAttribute("select", "id, is_alias");
            XmlItem.SetItemProperty(request.DocumentElement, "name", to_identity);

            _getItem.GetItem(request, res);

            // Any fault in the identity lookup ends this branch without a message or exception.
            if (Soap.HasAnyFault(res))
            {
                return;
            }

            XmlNode tidentity = res.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Identity']");
            // Only the exact text '1' selects the alias branch; any other value takes the group
            // branch.
            if (String.Equals(BaseXml.GetNodeElement(tidentity, "is_alias"), "1", StringComparison.Ordinal))
            {
                // Follows the Alias relationship from the identity back to its source User to get
                // the recipient's address and name.
                XmlHelper.LoadXml(
                    request,
                    "<Item type='Alias' select='source_id(email,first_name,last_name)'><related_id>" + ((XmlElement)tidentity).GetAttribute("id") + "</related_id></Item>");

                res.RemoveAll();

                _getItem.GetItem(request, res);

                XmlNode user2 = res.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Alias']/source_id/Item[@type='User']");

                if (user2 == null)
                {
                    return;
                }

                string to_email = BaseXml.GetNodeElement(user2, "email");
                // Unlike a gap on the sender side, a recipient with no email rolls back open
                // transactions and throws, which ends the whole send, including group members not
                // yet visited.
                if (string.IsNullOrEmpty(to_email))
                {
                    _transactionManger.RollbackTransactions();
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Email address for to_identity not found or invalid");
                }

                string to_name = BaseXml.GetNodeElement(user2, "first_name") + " " + BaseXml.GetNodeElement(user2, "last_name");

                MailAddress sender = new MailAddress(from, from_name, Encoding.UTF8);
                MailAddress recipient = new MailAddress(to_email, to_name, Encoding.UTF8);

                using (MailMessage msg = new MailMessage(sender, recipient))
                {
                    msg.Subject = subject;
                    // Plain text only gives a text message; HTML only gives an HTML message; both
                    // give an HTML body with the plain text as an alternate view; neither gives an
                    // empty text body.
                    if (string.IsNullOrEmpty(body))
                    {
                        // Try to send an html message by default
                        if (!string.IsNullOrEmpty(html_body))
                        {
                            msg.IsBodyHtml = true;
                            msg.Body = html_body;
                        }
                        else
                        {
                            msg.IsBodyHtml = false;
                            msg.Body = string.Empty;
                        }
                    }
                    else
                    {
                        // body are not empty.
                        if (!string.IsNullOrEmpty(html_body))
                        {
                            msg.IsBodyHtml = true;
                            msg.Body = html_body;

                            AlternateView plainView = AlternateView.CreateAlternateViewFromString(body);
                            msg.AlternateViews.Add(plainView);
                        }
                        else
                        {
                            msg.IsBodyHtml = false;
                            msg.Body = body;
                        }
                    }

                    // Subject, addresses and body are all encoded as UTF-8, so non-ASCII names and
                    // text are kept.
                    msg.BodyEncoding = Encoding.UTF8;

                    SetupSmtpMailServerAndSend(msg);
                }
            }
            else
            {
                // get all the group
                XmlHelper.LoadXml(request, "<Item type='Identity' select='id'><name/><Relationships><Item type='Member' "
                    + "action='get' select='related_id(name)' isCriteria='0'/></Relationships></Item>");
                XmlItem.SetItemProperty(request.DocumentElement, "name", to_identity);

                res.RemoveAll();

                _getItem.GetItem(request, res);

                if (Soap.HasAnyFault(res))
                {
                    return;
                }

                tidentity = res.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Identity']");
                if (tidentity == null)
                {
                    return;
                }

                // Each member's related Identity is visited by name with the same dict, so nested
                // groups are expanded depth-first and shared members are mailed once.
                foreach (XmlElement member in tidentity.SelectNodes("Relationships/Item[@type='Member']/related_id/Item[@type='Identity']"))
                {
                    tidentity = member;
                    to_identity = BaseXml.GetNodeElement(tidentity, "name");

                    SendEmailToIdentity_internal(to_identity, subject, body, html_body, from_user, dict);
                }
            }
        }

        /// <summary>
        /// Chooses what to do from the email_debug_option operating parameter, which defaults to
        /// 'send'. The value 'skip' drops the message after logging; 'supress' or 'file' writes it
        /// to a temp file; any other value sends it. The comparisons are ordinal, so the case must
        /// match exactly.
        /// </summary>
        public void SetupSmtpMailServerAndSend(MailMessage msg, bool ignoreSmtpException = false)
        {
            if (msg == null)
            {
                throw new ArgumentNullException(nameof(msg));
            }

            // Do various debug options here....
            // dump the email to a file
            string option = _serverEnvironment.ServerConfig.GetOperatingParameter("email_debug_option", "send")?.ToString();
            string fromStr = msg.From.DisplayName + " <" + msg.From.Address + ">";
            string toStr = string.Empty;

            foreach (MailAddress to in msg.To)
            {
                toStr += to.DisplayName + " <" + to.Address + ">; ";
            }

            _logger.LogDebug("email({param}) FROM={fromStr} TO={toStr} SUBJECT ={subject}", option, fromStr, toStr, msg.Subject);

            // can be used to prevent outgoing mail
            if (string.Equals(option, "skip", StringComparison.Ordinal))
            {
                return;
            }

            if (string.Equals(option, "supress", StringComparison.Ordinal) || string.Equals(option, "file", StringComparison.Ordinal))
            {
                string dir = _serverEnvironment.GetTempFolderPath();
                // The name joins a local timestamp, down to hundredths of a second, with a new id,
                // so two messages written within the same hundredth still get different files.
                string filename = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-ff", DateTimeFormatInfo.InvariantInfo)
                    + "-" + _guid.NewId() + ".txt";
                string pathname = Path.Join(dir, filename);

                _logger.LogDebug("file: {pathname}", pathname);
                StreamWriter file = null;
                try
                {
                    file = new StreamWriter(pathname);
                    file.Write("TO: ");
                    file.Write(msg.To);
                    file.Write("\r\n");
                    file.Write("FROM: ");
                    file.Write(msg.From);
                    file.Write("\r\n");
                    file.Write("SUBJECT: ");
                    file.Write(msg.Subject);
                    file.Write("\r\n");
                    file.Write(msg.Body);
                    // Each alternate view is read from its content stream after rewinding it to
                    // zero. It is decoded with its declared charset, or UTF-8 when none is set,
                    // and written after a numbered header line giving its media type.
                    if (msg.AlternateViews.Count > 0)
                    {
                        for (int i = 0; i < msg.AlternateViews.Count; i++)
                        {
                            AlternateView view = msg.AlternateViews[i];
                            Stream stream = view.ContentStream;
                            stream.Position = 0;
                            byte[] buffer = new byte[stream.Length];
                            int length = stream.Read(buffer, 0, buffer.Length);
                            string viewBodyTxt = (string.IsNullOrEmpty(view.ContentType.CharSet) ? Encoding.UTF8 : Encoding.GetEncoding(view.ContentType.CharSet)).GetString(buffer, 0, length);

                            file.WriteLine("--- Alternate view #" + (i + 1) + ", type = " + view.ContentType.MediaType + " ---");
                            file.Write(viewBodyTxt);
                        }
                    }
                }
                finally
                {
                    // The writer is closed in finally, so a failed write does not leave the file
                    // open.
                    if (file != null)
                    {
                        file.Close();
                    }
                }
            }
            else
            {
                // Must be the final configuration.
                // Now send the mail.
                try
                {
                    // The license is validated before every real send, and a license failure goes
                    // through the same catch as a send failure.
                    _frameworkLicense.Validate();
                    _emailSender.SetupAndSend(msg, ignoreSmtpException);
                }
                catch (Exception x)
                {
                    // The innermost exception's message is reported after open transactions are
                    // rolled back, so a send failure also undoes the caller's pending database
                    // work.
                    x = x.GetBaseException();
                    _transactionManger.RollbackTransactions();
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Failed to send an email: " + x.Message);
                }
            }
        }
    }
}
