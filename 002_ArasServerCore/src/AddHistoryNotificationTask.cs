/*
 * Decides whether a history entry should raise an SSVC notification and, if so, runs the
 * notification-task method for it. Main reads the history id and the action from the request.
 * GetDataFromDb runs one SQL query that returns the pipe-separated event lists of Board feeds
 * referring to 'this', and ReadHistoryEvents splits them into a feed list and a feed-template
 * list. ParseHistoryEvents matches the action against those lists. On a match,
 * CreateNotificationTask loads the SecureMessage item with the history id, hands it to
 * VCN_CreateSSVCNotificationTask and copies that method's result text into the response. When the
 * admin variable disables notifications, nothing happens and outDom is left untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Aras.IOM;
using Aras.IOME;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class AddHistoryNotificationTask : IInternalMethod
    {
        /// <summary>
        /// Source tag that the SQL query writes for rows from the FEED table; ReadHistoryEvents
        /// treats any other tag as a feed template.
        /// </summary>
        private const string FeedType = "FEED";
        private readonly ICacheMethod _cacheMethod;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorVariables _innovatorVariables;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IServerConnection _serverConnection;

        public AddHistoryNotificationTask(ICacheMethod cacheMethod, IDatabase database, IErrorLookup errorLookup, IInnovatorVariables innovatorVariables,
            IMethodEvaluator methodEvaluator, IServerConnection serverConnection)
        {
            _cacheMethod = cacheMethod;
            _database = database;
            _errorLookup = errorLookup;
            _innovatorVariables = innovatorVariables;
            _methodEvaluator = methodEvaluator;
            _serverConnection = serverConnection;
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // The switch counts only when its value is exactly "1", and an unset variable defaults
            // to "0". Returning here leaves outDom as the caller passed it and raises no error.
            if (string.Equals("1", _innovatorVariables.GetVariableValue("Force.Disable.SSVC.Notifications", "0"), StringComparison.Ordinal))
            {
                return;
            }

            var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var historyId = reqItem.GetAttribute("id");
            var action = XmlItem.GetItemProperty(reqItem, "action");

            // A missing id or action makes the method a silent no-op rather than an error.
            if (!string.IsNullOrEmpty(historyId) && !string.IsNullOrEmpty(action))
            {
                var dataSet = GetDataFromDb(action, historyId);
                ParseHistoryEvents(dataSet, action, historyId, outDom);
            }
        }

        /// <summary>
        /// Explicit interface entry point; eventData is ignored.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }

        private InnovatorDataSet GetDataFromDb(string actionName, string historyId)
        {
            // The history id is bound as a typed parameter rather than concatenated into the SQL
            // text.
            var sql = GetSqlQuery();
            var db = _database.InnDatabase;
            var inputParams = new InnovatorDBCommandParameterCollection
            {
                { "@historyId", InnovatorDataType.item_, historyId },
                { "@historyActionName", InnovatorDataType.string_, actionName }
            };
            return db.ExecuteSelectCommand(sql, inputParams);
        }

        private void CreateNotificationTask(string historyId, XmlDocument outDom)
        {
            // This call throws InnovatorServerException if fetching the SecureMessage faults, so
            // no method runs in that case.
            var historySecureMessageElement = GetHistorySecureMessage(historyId);
            var secureMessageDoc = BaseXml.CreateNewXMLDocument();
            // The element belongs to another document, so it has to be imported deeply, with its
            // children, before it can become the root of the new request document.
            var importSecureMessageElement = secureMessageDoc.ImportNode(historySecureMessageElement, true);
            secureMessageDoc.AppendChild(importSecureMessageElement);
            var methodId = _cacheMethod.GetMethodIdByName("VCN_CreateSSVCNotificationTask");
            var methodInfo = _cacheMethod.GetMethodInfo(methodId);
            var emptyResultDoc = BaseXml.CreateNewXMLDocument("<empty/>");
            // Runs with CheckPermissionsMode.NoCheck, so permissions are not checked for this
            // call. The method writes its response into emptyResultDoc.
            _methodEvaluator.ExecuteMethod(methodInfo, secureMessageDoc, emptyResultDoc, EventSpecificData.None, null, CheckPermissionsMode.NoCheck);
            var resultElement = Soap.GetResultNodeFromResponse(emptyResultDoc);
            // Only the inner text of the result node is copied into outDom, not its child markup.
            Soap.SetResult(outDom, resultElement.InnerText);
        }

        private void ParseHistoryEvents(IInnovatorDataSet dataSet, string actionName, string historyId, XmlDocument outDom)
        {
            var feedHistoryEvents = new List<string>();
            var feedTemplateHistoryEvents = new List<string>();
            ReadHistoryEvents(dataSet, feedHistoryEvents, feedTemplateHistoryEvents);
            // Feed events take precedence: when the definition-level feeds yield any events,
            // template events are ignored even if the feed events do not match. Example: feed
            // events [Promote, Update], template events [*] and action Delete produce no task.
            if (feedHistoryEvents.Count > 0)
            {
                if (IsHistoryEventsHasAction(feedHistoryEvents, actionName))
                {
                    CreateNotificationTask(historyId, outDom);
                }
            }
            else if (feedTemplateHistoryEvents.Count > 0)
            {
                if (IsHistoryEventsHasAction(feedTemplateHistoryEvents, actionName))
                {
                    CreateNotificationTask(historyId, outDom);
                }
            }
        }

        /// <summary>
        /// The first SELECT finds Board feeds on the discussion definition whose item config
        /// matches the history container's. The second finds Board feed templates on the discussion
        /// template of the container's item type. Each row carries the raw HISTORY_EVENTS string
        /// and a SOURCE tag.
        /// </summary>
        private static string GetSqlQuery()
        {
            return @"SELECT f.HISTORY_EVENTS, 'FEED' as SOURCE
FROM [HISTORY] h
INNER JOIN [HISTORY_CONTAINER] hc on h.SOURCE_ID = hc.ID
INNER JOIN [DISCUSSIONDEFINITION] dd on dd.ITEM_CONFIG_ID = hc.ITEM_CONFIG_ID
INNER JOIN [FEED] f on f.SOURCE_ID = dd.ID
WHERE h.ID = @historyId and
f.REFERENCE = N'this' and f.FEED_TYPE = N'Board'

UNION ALL

SELECT ft.HISTORY_EVENTS, 'FEEDTEMPLATE' as SOURCE
FROM innovator.HISTORY h
INNER JOIN innovator.HISTORY_CONTAINER hc on h.SOURCE_ID = hc.ID
INNER JOIN innovator.DISCUSSIONTEMPLATE dt on dt.SOURCE_ID = hc.ITEMTYPE_ID
INNER JOIN innovator.FEEDTEMPLATE ft on ft.SOURCE_ID = dt.ID
WHERE h.ID = @historyId and
ft.REFERENCE = N'this' and ft.FEED_TYPE = N'Board'";
        }

        private static void ReadHistoryEvents(IInnovatorDataSet dataSet, List<string> feedHistoryEvents, List<string> feedTemplateHistoryEvents)
        {
            if (dataSet.RowsNumber != 0)
            {
                // Walks every row. A null HISTORY_EVENTS or SOURCE is treated as empty, and a row
                // with empty events adds nothing.
                while (!dataSet.Eof)
                {
                    var historyEvents = dataSet.GetValue<string>("HISTORY_EVENTS") ?? string.Empty;
                    var source = dataSet.GetValue<string>("SOURCE") ?? string.Empty;
                    if (!string.IsNullOrEmpty(historyEvents))
                    {
                        // Events are pipe-separated, so "Create|Update" yields two entries. An
                        // empty segment, as in "Create||Update", is kept as an empty string.
                        var events = historyEvents.Split('|');
                        foreach (var historyEvent in events)
                        {
                            if (source == FeedType)
                            {
                                feedHistoryEvents.Add(historyEvent);
                            }
                            else
                            {
                                feedTemplateHistoryEvents.Add(historyEvent);
                            }
                        }

                        if (events.Length == 0 && source == FeedType)
                        {
                            feedHistoryEvents.Add(string.Empty);
                        }
                    }

                    dataSet.MoveNext();
                }
            }
        }

        /// <summary>
        /// Returns true on the first entry that is either the wildcard "*", compared exactly, or
        /// the action ignoring case; for example, action "update" matches entry "Update". An empty
        /// list returns false.
        /// </summary>
        private static bool IsHistoryEventsHasAction(List<string> source, string action)
        {
            foreach (var item in source)
            {
                if (string.Equals(item, "*", StringComparison.Ordinal))
                {
                    return true;
                }
                else if (string.Equals(item, action, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private XmlElement GetHistorySecureMessage(string historyId)
        {
            // Fetches the SecureMessage whose id equals the history id, through the session of
            // _serverConnection.
            var secureMessageItem = new Item(_serverConnection, "SecureMessage", "get");
            secureMessageItem.setAttribute("id", historyId);
            var secureMessage = secureMessageItem.apply();
            if (Soap.HasAnyFault(secureMessage.dom))
            {
                // The localized message is formatted with the history id as {0} and the fault text
                // as {1}.
                var format = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("SSVC_FailedToGetHistorySecureMessage"), historyId, Soap.GetFaultString(secureMessage.dom));
                throw new InnovatorServerException(format);
            }

            // Returns the Item element of the response, which CreateNotificationTask imports as
            // its method request.
            return Soap.GetNotNullRequestItem(secureMessage.dom, _errorLookup);
        }
    }
}
