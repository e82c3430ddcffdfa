/*
 * Permissions contract: exposes the current identity-based permissions and the item type
 * permission helpers, answers or enforces checks over item ids, updates or resets item
 * permissions, and resolves identity lists and hierarchies for a user. HasPermissions answers with
 * a bool, while CheckPermissions takes the same inputs and returns void. Several request-style
 * members follow the pattern of reading one XmlDocument and writing into a second one supplied by
 * the caller.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IPermissions
    {
        /// <summary>
        /// The explicit public modifier is allowed in interfaces since C# 8 and gives the same
        /// access as leaving it off.
        /// </summary>
        public ISecurityPermissions CurrentSecurityPermissions { get; }

        public IItemTypePermissionFactory ItemTypePermissionFactory { get; }
        public IItemTypePermissionController ItemTypePermissionController { get; }

        void UpdateRelationshipsPerms(string itemTypeId, string[] idList, string newPermissionId, bool includeForAll, Dictionary<string, string> propsForUpdate);
        void GetPermissions(XmlDocument inDom, XmlDocument outDom);
        bool HasPermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType);
        bool HasPermissions(ItemTypeInfo itemTypeInfo, string classification, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo);
        void CheckPermissions(ItemTypeInfo itemType, string[] idList, PermissionType permissionType);
        void CheckPermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo);
        void UpdateItemsPermission(ItemTypeInfo itemTypeDef, string[] itemIds, string permissionToSet, bool doNotMarkItemsModified);
        string GetItemPermissionId(ItemTypeInfo itemType, string itemId);
        /// <summary>
        /// The result groups item ids under integer keys, one list per key, derived from the given
        /// ids and relationship types.
        /// </summary>
        Dictionary<int, List<string>> GetUseSrcAccessRelshipItemsDictionary(string[] idList, List<RelationshipTypeInfo> rsTypes);
        void ErrorIfNotSuperUser(string operation);
        void ResetAllItemsAccess(XmlDocument itemDom, XmlDocument responseDom);
        void ResetItemAccess(XmlDocument itemDom, XmlDocument responseDom);
        void ValidateUser(XmlDocument validateDom, XmlDocument responseDom);
        string GetSecuredFunctionClauseForItemType(string permType, ItemTypeInfo itemType, QueryDataInfo queryDataInfo);
        /// <summary>
        /// Takes the identity list as an argument, so the check can be run for identities other
        /// than the current session's.
        /// </summary>
        bool GetPermissionsEx(ItemTypeInfo itemType, string itemId, IReadOnlyCollection<string> identityList,
            PermissionType permissionType, PermissionsInfo2AddRelationship addRelshipPermInfo);

        void RemovePrivatePermissionInternal(string permissionId, XmlDocument responseDom);

        string CalculatePermissionIdForAddItem(ItemTypeInfo itemType, LifeCycleMapInfo defaultLcMap);

        /// <summary>
        /// These three lookups take the database to use as a parameter; GetIdentitiesList returns
        /// one string for a user, while the descendant and ancestor lookups map an array of
        /// identity ids to another array.
        /// </summary>
        string GetIdentitiesList(IInnovatorDatabase innovatorDatabase, string userId);
        string[] GetDescendantIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds);
        string[] GetAncestorIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds);
        void GetIdentityList(XmlDocument itemDom, XmlDocument responseDom);

        /// <summary>
        /// Collects users with access to items for a context object and returns them as a read-only
        /// collection.
        /// </summary>
        IReadOnlyCollection<UsersWithAccessToItem> GetUsersWithAccessToItems(GetUsersWithAccessToItemsContext context);
    }
}
