/*
 * Works out which identities should be notified about an SSVC message and stores them in the
 * message as a JSON list. Main parses the message from the request's user_data and collects alias
 * identities from forum viewers, bookmark owners and user-message groups with one SQL query. It
 * adds the alias identities from the message's secure visibility filter and has
 * ITargetUsersProvider turn the merged list into target users. The enriched message is written to
 * the ConversionTask with the request item's id and into the request's user_data, and the updated
 * request is echoed as the response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;
using Aras.Server.SSVC.Notifications;

using Newtonsoft.Json;

namespace Aras.Server.Core
{
    internal class ResolveTargetedUsers: IInternalMethod
    {

        /// <summary>
        /// Must-view and want-view identities of the forum whose id is the message's item_id, for
        /// any forum not of type MyBookmarks; UNION drops duplicate rows.
        /// </summary>
        private const string QueryForumMessages = @"
SELECT fmvb.must_view_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
LEFT JOIN innovator.[FORUMMUSTVIEWBY] fmvb ON fmvb.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = fmvb.must_view_id
WHERE forum.id = @forumId AND NOT forum.forum_type = 'MyBookmarks'
UNION
SELECT fwvb.want_view_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
LEFT JOIN innovator.[FORUMWANTVIEWBY] fwvb ON fwvb.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = fwvb.want_view_id
WHERE forum.id = @forumId AND NOT forum.forum_type = 'MyBookmarks'";
        /// <summary>
        /// Identities tied to forums that contain the item by config id: owners of MyBookmarks
        /// forums holding it, plus must-view and want-view identities of the other forums holding
        /// it.
        /// </summary>
        private const string QueryForumItemMessages = @"
SELECT forum.owned_by_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
INNER JOIN innovator.[FORUMITEM] fi ON fi.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = forum.owned_by_id
WHERE fi.item_config_id = @itemConfigId AND forum.forum_type = 'MyBookmarks'
UNION
SELECT fmvb.must_view_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
INNER JOIN innovator.[FORUMITEM] fi ON fi.source_id = forum.id
LEFT JOIN innovator.[FORUMMUSTVIEWBY] fmvb ON fmvb.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = fmvb.must_view_id
WHERE fi.item_config_id = @itemConfigId AND NOT forum.forum_type = 'MyBookmarks'
UNION
SELECT fwvb.want_view_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
INNER JOIN innovator.[FORUMITEM] fi ON fi.source_id = forum.id
LEFT JOIN innovator.[FORUMWANTVIEWBY] fwvb ON fwvb.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = fwvb.want_view_id
WHERE fi.item_config_id = @itemConfigId AND NOT forum.forum_type = 'MyBookmarks'";
        /// <summary>
        /// Owners of MyBookmarks forums that have a UserMessages group for the message's creator.
        /// Rows whose owner's alias user is the creator are left out.
        /// </summary>
        private const string QueryForumMessageGroupMessages = @"
SELECT forum.owned_by_id [Identity], iden.is_alias
FROM innovator.[FORUM] forum
INNER JOIN innovator.[FORUMMESSAGEGROUP] fmg ON fmg.source_id = forum.id
INNER JOIN innovator.[IDENTITY] iden ON iden.id = forum.owned_by_id
INNER JOIN innovator.[ALIAS] alias ON alias.related_id = iden.id
INNER JOIN innovator.[USER] u ON u.id = alias.source_id
WHERE forum.forum_type = 'MyBookmarks' AND fmg.group_type = 'UserMessages' AND fmg.user_criteria_id = @userId AND NOT u.id = @userId";
        /// <summary>
        /// AML that keeps only the alias identities among a comma-separated id list; it narrows an
        /// expanded identity down to its alias members.
        /// </summary>
        private const string QueryAliasIdentity = @"
<Item type='Identity' action='get' select='id'>
	<is_alias condition='eq'>1</is_alias>
	<id condition='in'>{0}</id>
</Item>";
        private const string QueryAliasIdentitySecureMessageVisibilityFilter = @"
SELECT smvf.RELATED_ID
FROM [SECUREMESSAGEVISIBILITYFILTER] smvf
JOIN [IDENTITY] ident on smvf.RELATED_ID = ident.ID
WHERE ident.IS_ALIAS = 1 and smvf.IS_CREATOR = 0 and smvf.SOURCE_ID = @sourceId";

        private readonly IDatabase _database;

        private readonly IGetItem _getItem;

        private readonly IErrorLookup _errorLookup;

        private readonly ITargetUsersProvider _targetUsersProvider;

        private readonly IUpdateItem _updateItem;

        private readonly ICacheIdentity _cacheIdentity;

        public ResolveTargetedUsers(
            IDatabase database,
            IGetItem getItem,
            IErrorLookup errorLookup,
            ITargetUsersProvider targetUsersProvider,
            IUpdateItem updateItem,
            ICacheIdentity cacheIdentity)
        {
            _database = database;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _targetUsersProvider = targetUsersProvider;
            _updateItem = updateItem;
            _cacheIdentity = cacheIdentity;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var actionNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var userData = XmlItem.GetItemProperty(actionNode, "user_data");
            if (string.IsNullOrEmpty(userData))
            {
                throw new InnovatorServerException(_errorLookup.Lookup("SSVC_NoDataFound"));
            }

            var messageDoc = BaseXml.CreateNewXMLDocument();
            Aras.Net.XmlHelper.LoadXml(messageDoc, userData);

            var messageNd = messageDoc.DocumentElement;
            var createdById = XmlItem.GetItemProperty(messageNd, "created_by_id");

            // item_id serves as the forum id for QueryForumMessages, while item_config_id and the
            // creator id feed the other two queries.
            var targetIdentities = GetTargetIdentities(
                XmlItem.GetItemProperty(messageNd, "item_id"),
                XmlItem.GetItemProperty(messageNd, "item_config_id"),
                createdById);

            var sourceId = XmlItem.GetItemProperty(messageNd, "id");
            var secureMessageVisibilityFilter = GetAliasIdentityFromVisibilityFilter(sourceId);

            // Merges both sources and removes repeats: forum ids A and B plus filter ids B and C
            // give A, B and C.
            targetIdentities = targetIdentities.Concat(secureMessageVisibilityFilter).Distinct().ToList();

            // With no identities the provider is skipped and target_users is the literal "[]", so
            // later JSON parsing still gets a list.
            var targetUsers = targetIdentities.Count != 0
                ? JsonConvert.SerializeObject(_targetUsersProvider.GetTargetUsers(targetIdentities, XmlItem.GetItemProperty(messageNd, "id"), createdById))
                : "[]";
            XmlItem.SetItemProperty(messageNd, "target_users", targetUsers);

            // Persists the enriched user_data on the ConversionTask whose id is the request item's
            // id attribute.
            UpdateConversionTask(actionNode.GetAttribute("id"), messageNd.OuterXml);
            // Also rewrites user_data in the request itself, so the echoed response below carries
            // target_users too.
            XmlItem.SetItemProperty(actionNode, "user_data", messageNd.OuterXml);
            Aras.Net.XmlHelper.LoadXml(outDom, inDom.OuterXml);
        }

        /// <summary>
        /// Runs the three queries as one UNION and walks the rows. An alias identity is added
        /// directly; any other identity is expanded to its descendant identities and filtered to
        /// alias ones through an AML get. The Contains checks keep ids free of repeats, so an alias
        /// reached both directly and through a group appears once.
        /// </summary>
        internal IList<string> GetTargetIdentities(string itemId, string itemConfigId, string createdById)
        {
            var ids = new List<string>();

            var sql = FormattableString.Invariant($@"
{QueryForumMessages}
UNION
{QueryForumItemMessages}
UNION
{QueryForumMessageGroupMessages}
				");
            // All three parameters are bound because the combined SQL references each of them.
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@forumId", InnovatorDataType.item_, itemId },
                { "@itemConfigId", InnovatorDataType.item_, itemConfigId },
                { "@userId", InnovatorDataType.item_, createdById }
            };
            var reader = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);
            while (!reader.Eof)
            {
                var identityId = (string)reader["identity"];
                // is_alias is compared as the string "1"; any other value takes the expansion
                // branch.
                if ((string)reader["is_alias"] == "1")
                {
                    if (!ids.Contains(identityId))
                    {
                        ids.Add(identityId);
                    }
                }
                else
                {
                    // A new provider and one AML request are made for each non-alias row, with the
                    // descendant ids joined by commas into the in condition of QueryAliasIdentity.
                    var provider = new IdentityCollectionProvider(_cacheIdentity);
                    var expandedIdentities = provider.GetDescendantIdentityIdsImplementation(new[] { identityId });
                    var builder = new StringBuilder();
                    builder.AppendFormat(CultureInfo.InvariantCulture, QueryAliasIdentity,
                        string.Join(",", expandedIdentities));

                    var results = BaseXml.CreateNewXMLDocument();
                    var request = BaseXml.CreateNewXMLDocument();
                    Aras.Net.XmlHelper.LoadXml(request, builder.ToString());
                    _getItem.GetItem(request, results);
                    // A fault in this lookup aborts the whole resolution with an
                    // InnovatorServerException.
                    if (Soap.HasAnyFault(results))
                    {
                        throw new InnovatorServerException(results);
                    }

                    foreach (XmlElement identity in results.SelectNodes(Soap.ResultItemXPath))
                    {
                        identityId = identity.GetAttribute("id");
                        if (!ids.Contains(identityId))
                        {
                            ids.Add(identityId);
                        }
                    }
                }

                reader.MoveNext();
            }

            return ids;
        }

        /// <summary>
        /// An empty or missing message id yields no extra identities and skips the database call.
        /// </summary>
        private IEnumerable<string> GetAliasIdentityFromVisibilityFilter(string sourceId)
        {
            return string.IsNullOrEmpty(sourceId) ? new List<string>() : ReadIsAliasIdentityFromVisibilityFilter(GetIdentityDataFromDb(sourceId));
        }

        /// <summary>
        /// Reads RELATED_ID from each row, skips null and empty values, and returns the distinct
        /// ids; a zero-row set yields an empty sequence.
        /// </summary>
        private static IEnumerable<string> ReadIsAliasIdentityFromVisibilityFilter(IInnovatorDataSet dataSet)
        {
            var aliasIdentities = new List<string>();
            if (dataSet.RowsNumber != 0)
            {
                while (!dataSet.Eof)
                {
                    var relatedId = dataSet.GetValue<string>("RELATED_ID") ?? string.Empty;
                    if (!string.IsNullOrEmpty(relatedId))
                    {
                        aliasIdentities.Add(relatedId);
                    }
                    dataSet.MoveNext();
                }
            }

            return aliasIdentities.Distinct();
        }

        private IInnovatorDataSet GetIdentityDataFromDb(string sourceId)
        {
            var db = _database.InnDatabase;

            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@sourceId", InnovatorDataType.string_, sourceId);

            return db.ExecuteSelectCommand(QueryAliasIdentitySecureMessageVisibilityFilter, parameters);
        }

        /// <summary>
        /// Writes the enriched message into the ConversionTask's user_data as escaped text; any
        /// fault from the update is rethrown.
        /// </summary>
        private void UpdateConversionTask(string taskId, string userData)
        {
            var results = BaseXml.CreateNewXMLDocument();
            var request = BaseXml.CreateNewXMLDocument($@"
<Item type='ConversionTask' action='update' id=''>
	<user_data>{BaseXml.Escape4XML(userData)}</user_data>
</Item>");
            // The id is set with SetAttribute after parsing instead of being written into the
            // markup, so the DOM handles its escaping.
            request.DocumentElement.SetAttribute("id", taskId);
            _updateItem.UpdateItem(request, results);
            if (Soap.HasAnyFault(results))
            {
                throw new InnovatorServerException(results);
            }
        }
    }
}
