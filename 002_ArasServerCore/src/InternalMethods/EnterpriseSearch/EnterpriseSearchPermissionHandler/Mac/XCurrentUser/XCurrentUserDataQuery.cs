/*
 * Collects data for every user in the World identity and returns one MacCurrentUser per user id.
 * Three separate queries against the User item type supply x-class classification flags,
 * x-property-defined flags and x-property values, each keyed by user id and each given the same id
 * list. The classification result creates the first entries, and the later two either fill an
 * existing entry or add a new one. A user therefore appears once if any query returned it, with
 * unfilled parts left at their defaults.
 */
using System.Collections.Generic;

using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser
{
    internal class XCurrentUserDataQuery :
        IQuery<XCurrentUserQueryContext, IDictionary<string, MacCurrentUser>>
    {
        private readonly IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXClassClassifications;

        private readonly IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> _fetchXPropertyDefined;
  
        private readonly IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>>
            _fetchXPropertiesByItemId;

        private readonly ICacheItemType _cacheItemType;
        private readonly IUserIdentityCache _userIdentityCache;

        public XCurrentUserDataQuery(IQuery<XClassClassificationsByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXClassClassifications,
            IQuery<XPropertyDefinedByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, bool>>> fetchXPropertyDefined,
            IQuery<XPropertiesByItemIdQueryContext, IDictionary<string, IReadOnlyDictionary<string, object>>> fetchXPropertiesByItemId,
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
            // This one id list drives all three queries, so only World members can appear in the
            // result.
            var worldUserIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World);
            // The User item type is looked up by name, and every query reads the User table
            // through it.
            ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "User");

            // This call returns an empty map when there are no ids or no classification
            // conditions, which leaves worldUsers empty until the next step.
            IDictionary<string, IReadOnlyDictionary<string, bool>> xClassClassifications = _fetchXClassClassifications.Ask(
                new XClassClassificationsByItemIdQueryContext(
                    worldUserIds,
                    queryContext.IsClassifiedByXClassConditions,
                    itemTypeInfo));

            var worldUsers = new Dictionary<string, MacCurrentUser>();

            foreach (KeyValuePair<string, IReadOnlyDictionary<string, bool>> itemIdToXClassClassifications in xClassClassifications)
            {
                string itemId = itemIdToXClassClassifications.Key;
                // Each id is set only once here, because the result keys are unique.
                worldUsers[itemId] = new MacCurrentUser()
                {
                    XClassClassifications = itemIdToXClassClassifications.Value
                };
            }

            IDictionary<string, IReadOnlyDictionary<string, bool>> definedXPropertyByItemIdAndPropertyName = 
                _fetchXPropertyDefined.Ask(new XPropertyDefinedByItemIdQueryContext(
                    worldUserIds,
                    queryContext.IsPropertyDefinedConditions,
                    itemTypeInfo));

            foreach (KeyValuePair<string, IReadOnlyDictionary<string, bool>> definedXPropertyByItemIdAndPropertyName1 in definedXPropertyByItemIdAndPropertyName)
            {
                string itemId = definedXPropertyByItemIdAndPropertyName1.Key;
                // Example: with no classification conditions the first loop adds nothing, so every
                // user returned here gets a new entry.
                if (!worldUsers.TryGetValue(itemId, out MacCurrentUser wUser))
                {
                    wUser = new MacCurrentUser();
                    worldUsers[itemId] = wUser;
                }
                // Only this property is set, so any classifications already on the entry stay.
                wUser.XPropertyDefinitions = definedXPropertyByItemIdAndPropertyName1.Value;
            }

            var xPropertiesByItemIdQueryContext = new XPropertiesByItemIdQueryContext(
                worldUserIds,
                queryContext.XProperties,
                itemTypeInfo);

            IDictionary<string, IReadOnlyDictionary<string, object>> xPropertiesByItemIdAndPropertyName =
                _fetchXPropertiesByItemId.Ask(xPropertiesByItemIdQueryContext);

            foreach (KeyValuePair<string, IReadOnlyDictionary<string, object>> itemIdToXClassClassifications in xPropertiesByItemIdAndPropertyName)
            {
                string itemId = itemIdToXClassClassifications.Key;
                // This is the same fill-or-add step as above, so the order of the three queries
                // only decides which step creates an entry.
                if (!worldUsers.TryGetValue(itemId, out MacCurrentUser wUser))
                {
                    wUser = new MacCurrentUser();
                    worldUsers[itemId] = wUser;
                }

                wUser.XProperties = itemIdToXClassClassifications.Value; 
            }

            // If all three queries return empty maps, the result is empty rather than one blank
            // entry per World user.
            return worldUsers;
        }
    }
}
