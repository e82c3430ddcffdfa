/*
 * Declares the access control contract: permission checks over id lists, permission reads and
 * updates, identity list tests, root and admin identity checks, and building SQL clauses for
 * secured queries. It also exposes an item type permission factory and a controller as properties.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core
{
    internal interface IPermissions
    {
        void Initialize();
        void UpdateRelationshipsPerms(string itemTypeId, string[] idList, string newPermissionId, bool includeForAll, Dictionary<string, string> propsForUpdate);
        void CheckPermissions(ItemTypeInfo itemType, string[] idList, PermissionType permissionType);
        void GetPermissions(XmlDocument inDom, XmlDocument outDom);
        bool UserHasRootOrAdminIdentity();
        /// <summary>
        /// This CheckPermissions overload adds PermissionsInfo2AddRelationship, which the
        /// three-argument overload above omits.
        /// </summary>
        void CheckPermissions(ItemTypeInfo itemTypeInfo, string[] idList, PermissionType permissionType, PermissionsInternal.PermissionsInfo2AddRelationship addRelshipPermInfo);
        void UpdateItemsPermission(ItemTypeInfo itemTypeDef, string[] itemIds, string permissionToSet, bool doNotMarkItemsModified);
        string GetItemPermissionId(ItemTypeInfo itemType, string itemId);
        /// <summary>
        /// Returns lists of ids grouped under int keys, computed from an id array and a list of
        /// relationship types.
        /// </summary>
        Dictionary<int, List<string>> GetUseSrcAccesRelshipItemsDictionary(string[] idList, List<RelationshipTypeInfo> rsTypes);
        IItemTypePermissionFactory ItemTypePermissionFactory { get; }
        ItemTypePermissionController ItemTypePermissionController { get; }
        void ErrorIfNotSuperUser(string operation);
        void ResetAllItemsAccess(XmlDocument itemDom, XmlDocument responseDom);
        void ResetItemAccess(XmlDocument itemDom, XmlDocument responseDom);
        void ValidateUser(XmlDocument validateDom, XmlDocument responseDom);
        string GetSecuredFunctionClauseForItemType(string permType, ItemTypeInfo itemType, QueryDataInfo queryDataInfo);
        /// <summary>
        /// IdentityListHasId takes an identity list as a string and one or two ids to look for.
        /// </summary>
        bool IdentityListHasId(string identityList, string id1);
        bool IdentityListHasId(string identityList, string id1, string id2);
        bool UserHasRootIdentity();
        bool UserHasAdminIdentity();
        /// <summary>
        /// Takes the identity list as a read-only collection, unlike the string identity lists used
        /// by IdentityListHasId, along with an optional relationship-add context.
        /// </summary>
        bool GetPermissionsEx(ItemTypeInfo itemType, string itemId, IReadOnlyCollection<string> identityList, PermissionType permissionType, PermissionsInternal.PermissionsInfo2AddRelationship addRelshipPermInfo);
        void RemovePrivatePermissionInternal(string permissionId, XmlDocument responseDom);
        /// <summary>
        /// Computes a permission id for a new item from its item type and a default life cycle map.
        /// </summary>
        string CalculatePermissionIdForAddItem(ItemTypeInfo itemType, LifeCycleMapInfo defaultLcMap);
    }
}
