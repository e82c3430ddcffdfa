/*
 * Builds and sends one digest email per user from the rows collected in SSVCEMAILDIGESTENTRY, then
 * empties that table except for entries whose sending failed. Main gathers the distinct users and
 * item types and prepares one shared body generator. For each user it fetches that user's entries,
 * newest first, and sends them. Per-user failures are recorded but do not stop the loop.
 * Afterwards the collected entries are cleared, the last digest time preference is updated, and
 * OnNotificationConvertCompleted receives the last captured exception, or null if there was none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC.Notifications;

namespace Aras.Server.Core
{
    internal class CreateSendEmailDigest : IInternalMethod
    {
        /// <summary>
        /// Copies the rows matching {0} into a scratch table, truncates the digest table and copies
        /// them back, so only those rows survive. With {0} set to 1=0, the table is left empty.
        /// </summary>
        private const string QueryClearCollectedDigestEntries = @"
IF OBJECT_ID('[innovator].[SSVCEMAILDIGESTENTRY_INTERMEDIATE]', 'U') IS NOT NULL
    DROP TABLE [innovator].[SSVCEMAILDIGESTENTRY_INTERMEDIATE];

SELECT * INTO [innovator].[SSVCEMAILDIGESTENTRY_INTERMEDIATE] 
FROM [innovator].[SSVCEMAILDIGESTENTRY]
WHERE {0}

TRUNCATE TABLE [innovator].[SSVCEMAILDIGESTENTRY]

INSERT INTO [innovator].[SSVCEMAILDIGESTENTRY]
SELECT * FROM [innovator].[SSVCEMAILDIGESTENTRY_INTERMEDIATE]

DROP TABLE [innovator].[SSVCEMAILDIGESTENTRY_INTERMEDIATE];";
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        private readonly IDatabase _database;
        private readonly IEmail _email;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorContext _contextII;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly IInnovatorClientUriProvider _innovatorClientUriProvider;
        private readonly IServerConnection _serverConnection;

        public CreateSendEmailDigest(ICacheInnovatorVariables cacheInnovatorVariables, IDatabase database, IEmail email,
            IErrorLookup errorLookup, IInnovatorContext contextII, ILogonUserInfo logonUserInfo,
            IInnovatorClientUriProvider innovatorClientUriProvider, IServerConnection serverConnection)
        {
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _database = database;
            _email = email;
            _errorLookup = errorLookup;
            _contextII = contextII;
            _logonUserInfo = logonUserInfo;
            _innovatorClientUriProvider = innovatorClientUriProvider;
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // Holds only the most recent failure; a later per-user or clearing failure overwrites
            // an earlier one.
            Exception exception = null;
            try
            {
                var failedMessagesIds = new List<string>();
                var innovator = new Innovator(_serverConnection);
                var notificationUsers = GetDistinctDataFromDigestEntry("notification_user_id", (string userId)
                    => new TargetUser { NotificationUserId = userId }, _database.InnDatabase);

                // With no users nothing is sent, but the table is still cleared and the preference
                // still updated.
                if (notificationUsers.Count > 0)
                {
                    TargetUser.PopulateUsers(_errorLookup, _database.InnDatabase, notificationUsers);
                    var appPhysicalPath = _contextII.PhysicalApplicationPath;
                    var itemTypeIds = GetDistinctDataFromDigestEntry("item_type_id", (string itemTypeId) => itemTypeId,
                        _database.InnDatabase);
                    var varInfo = _cacheInnovatorVariables.GetVarInfo("CorporateTimeZone", null);
                    // One generator serves all users and is built from the distinct item types
                    // present in the digest.
                    var mailMessageBodyGenerator = new MailMessageBodyGenerator(appPhysicalPath, itemTypeIds, innovator,
                        varInfo, _innovatorClientUriProvider);

                    foreach (var user in notificationUsers)
                    {
                        XmlNode[] messages = null;
                        try
                        {
                            // Selects the Item elements under Result in the SOAP body, accepting
                            // an Envelope and Body either in the SOAP namespace or in no
                            // namespace.
                            messages = GetMessagesForDigest(user, innovator).SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item").Cast<XmlNode>().ToArray();
                            TargetUser.SendEmailNotification(SSVCNotificationHelper.NotificationType.DigestNotification,
                                new[] { user }, messages, _logonUserInfo.ArasUserId, mailMessageBodyGenerator, _email, innovator);
                        }
                        catch (Exception e)
                        {
                            // messages is null when the fetch itself failed. In that case no ids
                            // are kept, and that user's entries are cleared with the rest.
                            if (messages != null)
                            {
                                // Ids of entries that could not be sent are kept so that
                                // ClearCollectedDigestEntries preserves them for the next digest.
                                failedMessagesIds.AddRange(messages.Select(node => node.Attributes["id"].Value));
                            }

                            exception = e;
                        }
                    }
                }

                // Runs even when some users failed, keeping only their entries.
                ClearCollectedDigestEntries(failedMessagesIds, _database.InnDatabase, _errorLookup);
                UpdateLastDigestDatePreference(innovator);
            }
            catch (Exception e)
            {
                exception = e;
            }

            // Reached after success and after any caught failure. The request item's id names the
            // conversion task being completed.
            SSVCNotificationHelper.OnNotificationConvertCompleted(reqItem.GetAttribute("id"), exception, _serverConnection);
        }

        /// <summary>
        /// Entries come ordered by message_created_on_tick descending, so the newest message is
        /// first. The user id is XML-escaped into the AML, and a fault response is thrown as
        /// InnovatorServerException.
        /// </summary>
        private static XmlDocument GetMessagesForDigest(TargetUser notificationUser, Innovator innovator)
        {
            var amlSelectMessagesExpires = innovator.newItem();
            amlSelectMessagesExpires.loadAML(@"
<AML>
	<Item type='SSVCEmailDigestEntry' orderBy='message_created_on_tick DESC'>
		<notification_user_id>" + SecurityElement.Escape(notificationUser.NotificationUserId) + @"</notification_user_id>
	</Item>
</AML>");
            amlSelectMessagesExpires = amlSelectMessagesExpires.apply("get");
            if (amlSelectMessagesExpires.isError())
            {
                throw new InnovatorServerException(amlSelectMessagesExpires.dom);
            }

            return amlSelectMessagesExpires.dom;
        }

        /// <summary>
        /// Stamps the preference item's last_scheduled_digest_time_date with the server's local
        /// current time in yyyy-MM-ddTHH:mm:ss form. This is the same property name the schedule
        /// check reads as the start of the next interval. A fault is thrown as
        /// InnovatorServerException.
        /// </summary>
        private static void UpdateLastDigestDatePreference(Innovator innovator)
        {
            var editPrefsRequest = innovator.newItem();
            editPrefsRequest.loadAML("<AML>" +
                "<Item type='SSVC_Preferences' id='" + SecurityElement.Escape("860853CB7F3E44649AD4FC4F443F35A7") + "' doGetItem='0'>" +
                "<last_scheduled_digest_time_date>" + SecurityElement.Escape(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", DateTimeFormatInfo.InvariantInfo)) + "</last_scheduled_digest_time_date>" +
                "</Item></AML>");
            editPrefsRequest = editPrefsRequest.apply("edit");
            if (editPrefsRequest.isError())
            {
                throw new InnovatorServerException(editPrefsRequest.dom);
            }
        }

        private static void ClearCollectedDigestEntries(IList<string> failedMessagesIds, InnovatorDatabase db, IErrorLookup errorLookup)
        {
            // 1=0 matches no row, so with no failures the whole table is emptied.
            var itemIdClause = "1=0";
            var inputParams = new InnovatorDBCommandParameterCollection();
            if (failedMessagesIds.Count > 0)
            {
                // ItemCriteria supplies both the SQL clause and its parameters for the failed ids,
                // so the ids are not concatenated into the query text.
                var idCriteria = new ItemCriteria(errorLookup,
                    "id",
                    failedMessagesIds);
                inputParams.Add(idCriteria);
                itemIdClause = idCriteria.SqlClause;
            }

            var query = string.Format(CultureInfo.InvariantCulture, QueryClearCollectedDigestEntries, itemIdClause);
            db.ExecuteSQL(query, inputParams);
        }

        private static IList<T> GetDistinctDataFromDigestEntry<T>(string propertyName, Func<string, T> handler, IInnovatorDatabase db)
        {
            var result = new List<T>();
            // TABLOCKX requests an exclusive lock on the digest table for this read. The column
            // name is inserted through QuoteName.
            const string query = @"
SELECT DISTINCT {0}
FROM [innovator].[SSVCEMAILDIGESTENTRY]
WITH (TABLOCKX)";
            var dataSet = db.ExecuteSelectCommand(string.Format(CultureInfo.InvariantCulture, query, db.QuoteName(propertyName)), null);
            while (!dataSet.Eof)
            {
                var val = (string)dataSet[propertyName, null];
                // The handler maps each raw value. A null result is skipped, so a handler can
                // filter out rows.
                var item = handler(val);

                if (item != null)
                {
                    result.Add(item);
                }

                dataSet.MoveNext();
            }

            return result;
        }
    }
}
