/*
 * Turns one SSVC message carried by a conversion task into notifications for its resolved target
 * users. Main parses the message XML from the request's user_data and reads its target_users JSON
 * list. It splits the users by their notification flags into immediate emails, email digest
 * entries and in-app notification messages; a user whose flags hold several types lands in each
 * matching group. Each channel runs in its own try block, so a failure in one does not stop the
 * next. The outcome is reported with the task id through
 * SSVCNotificationHelper.OnNotificationConvertCompleted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC.Notifications;

using Newtonsoft.Json;

namespace Aras.Server.Core
{
    internal class ProcessSSVCNotifications: IInternalMethod
    {
        /// <summary>
        /// AML for one digest row per recipient. GetEmailDigestNotificationEntryNode fills the
        /// numbered placeholders and escapes the free-text fields for XML first.
        /// </summary>
        private const string SsvcEmailDigestEntryTemplate = @"
<Item type='SSVCEmailDigestEntry' action='add' doGetItem='0'>
	<message_comments>{0}</message_comments>
	<item_id>{1}</item_id>
	<item_config_id>{2}</item_config_id>
	<item_keyed_name>{3}</item_keyed_name>
	<item_type_id>{4}</item_type_id>
	<item_major_rev>{5}</item_major_rev>
	<item_state>{6}</item_state>
	<item_version>{7}</item_version>
	<message_classification>{8}</message_classification>
	<message_created_by_id keyed_name='{9}'>{10}</message_created_by_id>
	<message_created_on>{11}</message_created_on>
	<message_created_on_tick>{12}</message_created_on_tick>
	<message_id>{13}</message_id>
	<message_is_reply>{14}</message_is_reply>
	<notification_user_id>{15}</notification_user_id>
</Item>";

        /// <summary>
        /// AML for one in-app message: target takes the recipient's alias identity id and
        /// message_id the message's id. CreateInAppNotifications wraps each one in AML tags before
        /// loading it.
        /// </summary>
        private const string SsvcNotificationMessageTemplate = @"
<Item type='SSVC Notification Message' action='add' doGetItem='0'>
	<target>{0}</target>
	<message_id>{1}</message_id>
</Item>";

        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        private readonly IInnovatorContext _context;
        private readonly IEmail _email;
        private readonly IErrorLookup _errorLookup;
        private readonly ILogonUserInfo _logonUserInfo;

        private readonly Aras.IOM.IServerConnection _serverConnection;
        private readonly IInnovatorClientUriProvider _innovatorClientUriProvider;

        public ProcessSSVCNotifications(
            ICacheInnovatorVariables cacheInnovatorVariables,
            IInnovatorContext context,
            IEmail email,
            IErrorLookup errorLookup,
            ILogonUserInfo logonUserInfo,
            IInnovatorClientUriProvider innovatorClientUriProvider,
            Aras.IOM.IServerConnection serverConnection)
        {
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _context = context;
            _email = email;
            _errorLookup = errorLookup;
            _logonUserInfo = logonUserInfo;
            _serverConnection = serverConnection;
            _innovatorClientUriProvider = innovatorClientUriProvider;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // The request item supplies both the user_data and the id attribute, which is passed
            // on as the task id when completion is reported.
            var actionNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // Holds the exception to report. Each catch overwrites it, so when several steps fail
            // the one caught last is reported; null means every step succeeded.
            System.Exception convertException = null;
            try
            {
                var dataInnovator = new IOM.Innovator(_serverConnection);
                var userData = XmlItem.GetItemProperty(actionNode, "user_data");
                // Missing user_data is thrown here, and the outer catch turns it into a reported
                // failure instead of letting it leave Main.
                if (string.IsNullOrEmpty(userData))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("SSVC_NoDataFound"));
                }

                var userInfoDoc = BaseXml.CreateNewXMLDocument();
                Aras.Net.XmlHelper.LoadXml(userInfoDoc, userData);
                var messageNd = userInfoDoc.DocumentElement;

                // target_users is the JSON array that the resolving methods store in the message.
                var targetUsers = JsonConvert.DeserializeObject<IList<TargetUser>>(XmlItem.GetItemProperty(messageNd, "target_users"));

                // HasFlag tests bits, so a user flagged for both immediate and digest notification
                // is picked here and again for the digest group below.
                var immediateTargetUsers = targetUsers.Where(user => user.NotificationFlags.HasFlag(SSVCNotificationHelper.NotificationType.ImmediateNotification)).ToArray();
                // An empty group skips its channel. CreateInAppNotifications in particular needs
                // at least one user.
                try
                {
                    if (immediateTargetUsers.Length > 0)
                    {
                        CreateImmediateNotifications(messageNd, immediateTargetUsers, dataInnovator);
                    }
                }
                catch (System.Exception ex)
                {
                    convertException = ex;
                }

                var digestTargetUsers =
                    targetUsers.Where(user =>
                        user.NotificationFlags.HasFlag(SSVCNotificationHelper.NotificationType.DigestNotification))
                        .ToArray();
                try
                {
                    if (digestTargetUsers.Length > 0)
                    {
                        CreateEmailDigestNotificationEntries(messageNd, digestTargetUsers, dataInnovator);
                    }
                }
                catch (System.Exception ex)
                {
                    convertException = ex;
                }

                var inAppTargetUsers =
                    targetUsers.Where(user => user.NotificationFlags.HasFlag(SSVCNotificationHelper.NotificationType.InAppNotification)).ToArray();
                try
                {
                    if (inAppTargetUsers.Length > 0)
                    {
                        CreateInAppNotifications(messageNd, inAppTargetUsers, dataInnovator);
                    }
                }
                catch (System.Exception ex)
                {
                    convertException = ex;
                }
            }
            catch (System.Exception ex)
            {
                convertException = ex;
            }

            // Once actionNode has been read, every path reaches this call, including an early
            // failure before any channel ran.
            SSVCNotificationHelper.OnNotificationConvertCompleted(actionNode.GetAttribute("id"), convertException, _serverConnection);
        }

        /// <summary>
        /// Builds one entry per digest user and submits them all in a single applyAML call. An
        /// error result is rethrown as InnovatorServerException for Main to catch.
        /// </summary>
        internal void CreateEmailDigestNotificationEntries(XmlElement messageNd, TargetUser[] targetUsers, Aras.IOM.Innovator innovator)
        {
            var amlDoc = BaseXml.CreateNewXMLDocument("<AML></AML>");

            foreach (var user in targetUsers)
            {
                var entryNode = GetEmailDigestNotificationEntryNode(messageNd, user);
                amlDoc.DocumentElement.AppendChild(amlDoc.ImportNode(entryNode, true));
            }

            var result = innovator.applyAML(amlDoc.OuterXml);
            if (result.isError())
            {
                throw new InnovatorServerException(result.dom);
            }
        }

        /// <summary>
        /// Fills SsvcEmailDigestEntryTemplate from the message's properties and returns the root of
        /// a new document. A null targetUser leaves notification_user_id empty, which gives
        /// CreateImmediateNotifications a message-only node.
        /// </summary>
        internal XmlElement GetEmailDigestNotificationEntryNode(XmlElement messageNd, TargetUser targetUser)
        {
            var createdByKeyedName =
                ((XmlElement)messageNd.SelectSingleNode("created_by_id")).GetAttribute("keyed_name");
            var messageComments = XmlItem.GetItemProperty(messageNd, "comments");
            // Comments are converted to mail-message form before going into {0}. The item name,
            // state, classification and creator name are escaped with Escape4XML, while id-like
            // values go in as read.
            messageComments = MessageContentTransformer.ConvertIntoMailMessage(messageComments);

            // message_is_reply becomes 1 when reply_to_id has any value and 0 when it is empty or
            // missing; a top-level post gives 0.
            return BaseXml.CreateNewXMLDocument(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                SsvcEmailDigestEntryTemplate,
                messageComments, //{0}
                XmlItem.GetItemProperty(messageNd, "item_id"),//{1}
                XmlItem.GetItemProperty(messageNd, "item_config_id"),//{2}
                BaseXml.Escape4XML(XmlItem.GetItemProperty(messageNd, "item_keyed_name")),//{3}
                XmlItem.GetItemProperty(messageNd, "item_type_id"),//{4}
                XmlItem.GetItemProperty(messageNd, "item_major_rev"),//{5}
                BaseXml.Escape4XML(XmlItem.GetItemProperty(messageNd, "item_state")),//{6}
                XmlItem.GetItemProperty(messageNd, "item_version"),//{7}
                BaseXml.Escape4XML(XmlItem.GetItemProperty(messageNd, "classification")),//{8}
                BaseXml.Escape4XML(createdByKeyedName),//{9}
                XmlItem.GetItemProperty(messageNd, "created_by_id"),//{10}
                XmlItem.GetItemProperty(messageNd, "created_on"),//{11}
                XmlItem.GetItemProperty(messageNd, "created_on_tick"),//{12}
                XmlItem.GetItemProperty(messageNd, "id"),//{13}
                string.IsNullOrEmpty(XmlItem.GetItemProperty(messageNd, "reply_to_id")) ? 0 : 1,//{14}
                targetUser != null ? targetUser.NotificationUserId : string.Empty//{15}
            )).DocumentElement;
        }

        /// <summary>
        /// Sends immediate emails to all given users from one shared message node. The node's
        /// item_type_id picks the model for MailMessageBodyGenerator, which also gets the
        /// application path and the CorporateTimeZone variable. TargetUser.SendEmailNotification
        /// then sends as the logged-on user id.
        /// </summary>
        internal void CreateImmediateNotifications(XmlElement messageNd, TargetUser[] targetUsers, Aras.IOM.Innovator innovator)
        {
            var immediateNodeld = GetEmailDigestNotificationEntryNode(messageNd, null);
            var model = XmlItem.GetItemProperty(immediateNodeld, "item_type_id");
            var applicationPath = _context.PhysicalApplicationPath;
            var timeZoneVariable = _cacheInnovatorVariables.GetVarInfo("CorporateTimeZone", null);
            var bodyGenerator = new MailMessageBodyGenerator(applicationPath, new string[] { model }, innovator,
                timeZoneVariable, _innovatorClientUriProvider);
            TargetUser.SendEmailNotification(SSVCNotificationHelper.NotificationType.ImmediateNotification, targetUsers,
                new[] { immediateNodeld }, _logonUserInfo.ArasUserId, bodyGenerator, _email, innovator);
        }

        /// <summary>
        /// Creates one SSVC Notification Message per user and chains them with appendItem into a
        /// single Item, so all are added in one applyAML call. An error is rethrown for Main to
        /// catch.
        /// </summary>
        internal static void CreateInAppNotifications(XmlElement messageNd, TargetUser[] targetUsers,
            Aras.IOM.Innovator innovator)
        {
            // Stays null until the first user is processed, so targetUsers must not be empty;
            // Main's Length check ensures this.
            Aras.IOM.Item result = null;
            foreach (var user in targetUsers)
            {
                var notificationMessage = innovator.newItem();
                // For a message with id M and a user whose alias identity is A, this yields an add
                // of SSVC Notification Message with target A and message_id M.
                string amlRequest = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "<AML>" + SsvcNotificationMessageTemplate + "</AML>",
                    user.NotificationUserAliasIdentityId,
                    XmlItem.GetItemProperty(messageNd, "id"));

                notificationMessage.loadAML(amlRequest);
                if (result == null)
                {
                    result = notificationMessage;
                }
                else
                {
                    result.appendItem(notificationMessage);
                }
            }

            var raResult = innovator.applyAML(result.dom.OuterXml);
            if (raResult.isError())
            {
                throw new InnovatorServerException(raResult.dom);
            }
        }
    }
}
