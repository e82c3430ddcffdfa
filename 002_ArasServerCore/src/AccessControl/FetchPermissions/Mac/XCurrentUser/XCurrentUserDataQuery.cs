/*
 * Gathers per-user access-control data for the users listed under the World identity. It fetches
 * three things, each through its own query against the User item type: xClass classifications,
 * which xProperties are defined, and xProperty values. The results are merged into one
 * MacCurrentUser per user id. The classification pass creates entries, and the two later passes
 * create an entry only for a user not yet present, otherwise filling just their own property on
 * the existing entry.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XCurrentUser
{
    internal class XCurrentUserDataQuery : IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>>
    {
        private readonly IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
            _fetchXClassClassifications;

        private readonly IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
            _fetchXPropertyDefined;
        private readonly IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>>
            _fetchXPropertiesByItemId;                             
        private readonly ICacheItemType _cacheItemType;
        private readonly IUserIdentityCache _userIdentityCache;

        public XCurrentUserDataQuery(
            IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
                fetchXClassClassifications,
            IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>>
                fetchXPropertyDefined,
            IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>>
                fetchXPropertiesByItemId,
            ICacheItemType cacheItemType,
            IUserIdentityCache userIdentityCache)
        {
            _fetchXClassClassifications = fetchXClassClassifications;
            _fetchXPropertyDefined = fetchXPropertyDefined;
            _cacheItemType = cacheItemType;
            _userIdentityCache = userIdentityCache;
            _fetchXPropertiesByItemId = fetchXPropertiesByItemId;
        }

        public IDictionary<string, MacCurrentUser> Ask(XCurrentUserQueryContext queryContext)
        {
            // The user list comes from the identity cache's members of the World identity, and
            // every sub-query receives the same list.
            var userIdList = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World, false);
            // The User item type supplies the table and metadata that each sub-query builds its
            // SQL against.
            var itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "User");

            // Fetch class classifications for each user
            var classifiedByXClassResult = _fetchXClassClassifications.Ask(
                new XClassClassificationsByItemIdQueryContext(
                    userIdList,
                    queryContext.IsClassifiedByXClassConditions,
                    itemTypeInfo));

            var result = new Dictionary<string, MacCurrentUser>();
            // Each user in the classification result gets a new entry holding only its
            // classifications.
            foreach (var classifiedByXClassKeyValue in classifiedByXClassResult)
            {
                var userId = classifiedByXClassKeyValue.Key;
                result[userId] = new MacCurrentUser
                {
                    XClassClassifications = classifiedByXClassKeyValue.Value,
                };
            }

            var xPropertyDefinedResult = _fetchXPropertyDefined.Ask(
                new XPropertyDefinedByItemIdQueryContext(
                    userIdList,
                    queryContext.IsPropertyDefinedConditions,
                    itemTypeInfo));

            foreach (var isXPropertyDefinedKeyValue in xPropertyDefinedResult)
            {
                var userId = isXPropertyDefinedKeyValue.Key;
                // A user missing from the classification result, for example when that query
                // returned no rows, gets an empty entry here, and its XClassClassifications stays
                // unset.
                if (!result.TryGetValue(userId, out var macCurrentUser))
                {
                    macCurrentUser =  new MacCurrentUser();
                    result[userId] = macCurrentUser;
                }
                // Stores the user's map from xProperty name to whether it is defined.
                macCurrentUser.XPropertyDefinitions = isXPropertyDefinedKeyValue.Value;
            }
            
            var requestXPropertiesCurrentUser = new XPropertiesByItemIdQueryContext(
                userIdList,
                queryContext.XProperties,
                itemTypeInfo);

            // Returns xProperty values as name-to-object maps keyed by user id.
            var xPropertiesByItemIdResult = _fetchXPropertiesByItemId.Ask(requestXPropertiesCurrentUser);

            foreach (var xPropertiesByItemIdKeyValue in xPropertiesByItemIdResult)
            {
                var userId = xPropertiesByItemIdKeyValue.Key;
                if (!result.TryGetValue(userId, out var macCurrentUser))
                {
                    macCurrentUser =  new MacCurrentUser();
                    result[userId] = macCurrentUser;
                }
                macCurrentUser.XProperties = xPropertiesByItemIdKeyValue.Value;
            }

            // A user for whom none of the three queries returned anything is absent from the
            // result.
            return result;
        }
    }
}
