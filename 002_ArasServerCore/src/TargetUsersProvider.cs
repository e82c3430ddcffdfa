using System;
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;
using Aras.Server.SSVC.Notifications;

namespace Aras.Server.Core
{
    /// <summary>
    /// Turns the alias identities that a secure message targets into the users to notify: the
    /// users behind the active aliases, without the message's creator, who are let see the message
    /// by its visibility filter, with their notification preferences.
    /// </summary>
    internal class TargetUsersProvider : ITargetUsersProvider
    {
        /// <summary>
        /// The identities a message is shown to. A message without rows is shown to all who may see
        /// its item, as in the SecureMessage secured function.
        /// </summary>
        private const string QueryVisibilityFilter = @"
SELECT smvf.related_id
FROM innovator.[SECUREMESSAGEVISIBILITYFILTER] smvf
WHERE smvf.source_id = @messageId";

        private readonly IDatabase _database;

        private readonly IErrorLookup _errorLookup;

        private readonly ICacheIdentity _cacheIdentity;

        public TargetUsersProvider(IDatabase database, IErrorLookup errorLookup, ICacheIdentity cacheIdentity)
        {
            _database = database;
            _errorLookup = errorLookup;
            _cacheIdentity = cacheIdentity;
        }

        /// <summary>
        /// Each user comes once, in the order of the aliases. A user whose preferences enable no
        /// notification is left out, so the result can be empty.
        /// </summary>
        public IList<TargetUser> GetTargetUsers(IList<string> aliases, string messageId, string messageCreatorId)
        {
            var aliasesInfo = _cacheIdentity.GetAliases();
            // The author is not notified of their own message.
            var userIds = aliases
                .SelectMany(alias => aliasesInfo.ByRelatedId.TryGetValue(alias, out var aliasInfos) ? aliasInfos : Enumerable.Empty<AliasInfo>())
                .Where(aliasInfo => aliasInfo.IsActive && !string.Equals(aliasInfo.SourceId, messageCreatorId, StringComparison.Ordinal))
                .Select(aliasInfo => aliasInfo.SourceId)
                .Distinct()
                .ToList();
            if (userIds.Count == 0)
            {
                return new List<TargetUser>();
            }

            var visibleTo = GetVisibilityFilter(messageId);
            if (visibleTo.Count != 0)
            {
                // A user sees the message when the filter names one of the user's identities: an
                // alias, a group it is a member of, or World.
                var identityProvider = new IdentityCollectionProvider(_cacheIdentity);
                userIds = userIds
                    .Where(userId => identityProvider
                        .GetIdentitiesCollectionFromMembers(
                            aliasesInfo.BySourceId[userId].Where(aliasInfo => aliasInfo.IsActive).Select(aliasInfo => aliasInfo.RelatedId).ToList(), true)
                        .Any(visibleTo.Contains))
                    .ToList();
                if (userIds.Count == 0)
                {
                    return new List<TargetUser>();
                }
            }

            var targetUsers = userIds.Select(userId => new TargetUser { NotificationUserId = userId }).ToList();
            TargetUser.PopulateUsers(_errorLookup, _database.InnDatabase, targetUsers);
            return targetUsers.Where(user => user.NotificationFlags != 0).ToList();
        }

        private ISet<string> GetVisibilityFilter(string messageId)
        {
            var visibleTo = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(messageId))
            {
                return visibleTo;
            }

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@messageId", InnovatorDataType.item_, messageId }
            };
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(QueryVisibilityFilter, parameters);
            while (!dataSet.Eof)
            {
                visibleTo.Add((string)dataSet["related_id"]);
                dataSet.MoveNext();
            }

            return visibleTo;
        }
    }
}
