/*
 * Resolves the contact details and notification preferences of notification recipients from the
 * database, then emails them one shared HTML body built from a set of messages. PopulateUsers
 * fills in name, alias identity id, email address and enabled notification kinds for TargetUser
 * objects whose NotificationUserId was set beforehand. SendEmailNotification reads the sender
 * through FindFromUser and picks the subject and body template by notification type. It then sends
 * one mail per recipient that has a usable address. A failed send does not stop the remaining
 * recipients, and the last failure is rethrown at the end.
 */
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace Aras.Server.SSVC.Notifications
{
    internal class TargetUser
    {
        /// <summary>
        /// Key that PopulateUsers matches database rows against, so it must be set before that call
        /// and be unique across the list.
        /// </summary>
        public string NotificationUserId;
        public string NotificationUserFullName;
        public string NotificationUserAliasIdentityId;
        public string NotificationEmailAddress;
        /// <summary>
        /// Bit combination built by PopulateUsers from the three SSVC preference columns.
        /// </summary>
        public SSVCNotificationHelper.NotificationType NotificationFlags;

        public static void SendEmailNotification(SSVCNotificationHelper.NotificationType notificationType,
                                                    TargetUser[] targetUsers,
                                                    IEnumerable<XmlNode> messages,
                                                    string fromUserId,
                                                    MailMessageBodyGenerator messageBodyGenerator,
                                                    IEmail email,
                                                    Innovator innovator)
        {
            Item fromUser = FindFromUser(fromUserId, innovator);
            string fromEmailAddress = fromUser.getProperty("email");
            // If the sender has no email or no recipient has one, the method ends quietly without
            // sending anything or raising an error.
            if (string.IsNullOrEmpty(fromEmailAddress) || targetUsers.All(user => string.IsNullOrEmpty(user.NotificationEmailAddress)))
            {
                return;
            }

            string fromUserFullName = $"{fromUser.getProperty("first_name")} {fromUser.getProperty("last_name")}";
            MailAddress fromMailAddress;
            // MailAddress throws FormatException for a malformed sender address, and in that case
            // nothing is sent and no error reaches the caller.
            try
            {
                fromMailAddress = new MailAddress(fromEmailAddress, fromUserFullName, Encoding.UTF8);
            }
            catch (FormatException)
            {
                return;
            }

            string notificationSubject;
            string notificationBodyTemplate;
            Item generalNotificationPreferencesItem = SSVCNotificationHelper.GetGeneralSSVCNotificationPreferences(innovator);
            // Any type other than ImmediateNotification, such as DigestNotification, falls through
            // to the digest subject and template.
            if (notificationType == SSVCNotificationHelper.NotificationType.ImmediateNotification)
            {
                notificationSubject = generalNotificationPreferencesItem.getProperty("subject_single_notifications");
                notificationBodyTemplate = generalNotificationPreferencesItem.getProperty("desc_single_notifications");
            }
            else
            {
                notificationSubject = generalNotificationPreferencesItem.getProperty("subject_digest_notifications");
                notificationBodyTemplate = generalNotificationPreferencesItem.getProperty("desc_digest_notifications");
            }
            // The body is generated once and reused for every recipient, so it cannot carry
            // per-recipient content.
            string notificationBody = messageBodyGenerator.GenerateMessageBody(notificationBodyTemplate, messages);

            // Each message node is expected to have a message_is_reply child; for example, values
            // "0" and "1" make both flags true, and these flags choose which linked images are
            // generated.
            bool hasMessages = messages.Any(message => message.SelectSingleNode("message_is_reply").InnerText != "1");
            bool hasReplys = messages.Any(message => message.SelectSingleNode("message_is_reply").InnerText == "1");

            // Holds only the most recent send failure, so earlier failures are overwritten.
            Exception thrownException = null;

            foreach (TargetUser toUser in targetUsers)
            {
                if (!string.IsNullOrEmpty(toUser.NotificationEmailAddress))
                {
                    MailAddress toMailAddress;
                    try
                    {
                        toMailAddress = new MailAddress(toUser.NotificationEmailAddress, toUser.NotificationUserFullName, Encoding.UTF8);
                    }
                    catch (FormatException)
                    {
                        // A recipient with a malformed address is skipped without being recorded
                        // as a failure.
                        continue;
                    }

                    using (MailMessage mail = new MailMessage(fromMailAddress, toMailAddress))
                    {
                        mail.Subject = notificationSubject;

                        AlternateView htmlBody = null;
                        List<LinkedResource> imagesList = null;

                        try
                        {
                            // A new view and new image resources are created for each mail because
                            // the finally block disposes them after every send.
                            htmlBody = AlternateView.CreateAlternateViewFromString(notificationBody, Encoding.UTF8, "text/html");
                            imagesList = messageBodyGenerator.GenerateLinkedResourses(hasMessages, hasReplys);
                            foreach (LinkedResource imageResource in imagesList)
                            {
                                htmlBody.LinkedResources.Add(imageResource);
                            }
                            mail.AlternateViews.Add(htmlBody);
                            email.SetupSmtpMailServerAndSend(mail, true);
                        }
                        catch (Exception exception)
                        {
                            // if error occured to send message to user - save this exception in "thrownException" and procceed with other users
                            thrownException = exception;
                        }
                        finally
                        {
                            // Disposal runs whether or not the send succeeded, and the null checks
                            // cover a failure before these objects were created.
                            htmlBody?.Dispose();
                            imagesList?.ForEach(resource => resource?.Dispose());
                        }
                    }
                }
            }
            // Thrown only after every recipient has been tried, so one bad server response still
            // lets the others receive mail.
            if (thrownException != null)
            {
                throw thrownException;
            }
        }
        /// <summary>
        /// Builds a User "get" request limited to the email, first_name and last_name properties
        /// for the given id, and returns the applied result.
        /// </summary>
        public static Item FindFromUser(string userId, Innovator innovator)
        {
            Item user = innovator.newItem("User", "get");
            user.setAttribute("select", "email,first_name,last_name");
            user.setAttribute("id", userId);
            return user.apply();
        }

        /// <summary>
        /// All target ids go into one criteria clause; the inner joins user, alias, identity,
        /// preference and SSVC preferences, so a user missing any link returns no row and keeps its
        /// fields unchanged.
        /// </summary>
        public static void PopulateUsers(IErrorLookup errorLookup, IInnovatorDatabase db, IList<TargetUser> targetUsers)
        {
            ItemCriteria tarGetUserIdSqlClause = new ItemCriteria(errorLookup, "u.id", targetUsers.Select(user => user.NotificationUserId).ToArray());
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add(tarGetUserIdSqlClause);
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet dataSet = db.ExecuteSelectCommand(string.Format(CultureInfo.InvariantCulture, @"
SELECT u.id as [user_id], u.first_name, u.last_name, iden.id as [iden_id], u.email, ssvc_pref.enable_email_digest_notification, ssvc_pref.enable_immediate_notifications, ssvc_pref.enable_in_app_notifications
FROM innovator.[USER] u
INNER JOIN innovator.[ALIAS] a ON a.source_id = u.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = a.related_id
INNER JOIN innovator.[PREFERENCE] pref ON pref.identity_id = iden.id
INNER JOIN innovator.[SSVC_PREFERENCES] ssvc_pref ON ssvc_pref.source_id = pref.id
WHERE {0} ORDER BY u.[ID]", tarGetUserIdSqlClause.SqlClause)
                , parameters);

            while (!dataSet.Eof)
            {
                string userId = (string)dataSet["user_id"];
                // Single throws when no target or more than one target has this id; if a user has
                // several alias rows, later rows overwrite the same target.
                TargetUser targetUser = targetUsers.Single(user => user.NotificationUserId == userId);
                // Flags start empty and each "1" column adds one bit, e.g. digest "1", immediate
                // "0", in-app "1" gives DigestNotification | InAppNotification.
                SSVCNotificationHelper.NotificationType flags = 0;
                if ((string)dataSet["enable_email_digest_notification"] == "1")
                {
                    flags |= SSVCNotificationHelper.NotificationType.DigestNotification;
                }
                if ((string)dataSet["enable_immediate_notifications"] == "1")
                {
                    flags |= SSVCNotificationHelper.NotificationType.ImmediateNotification;
                }
                if ((string)dataSet["enable_in_app_notifications"] == "1")
                {
                    flags |= SSVCNotificationHelper.NotificationType.InAppNotification;
                }

                // The default argument turns a missing name or email into an empty string; for
                // example, no names at all gives the full name " ".
                targetUser.NotificationUserFullName = $"{((string)dataSet["first_name", string.Empty])} {((string)dataSet["last_name", string.Empty])}";
                targetUser.NotificationUserAliasIdentityId = (string)dataSet["iden_id"];
                targetUser.NotificationEmailAddress = (string)dataSet["email", string.Empty];
                targetUser.NotificationFlags = flags;

                // Advancing is what ends the loop when Eof becomes true.
                dataSet.MoveNext();
            }
        }
    }
}
