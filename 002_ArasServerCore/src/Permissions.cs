/*
 * Public permissions facade: most members forward to the internal permissions service or to its
 * CurrentSecurityPermissions, so identity lists, role checks and grants reflect whatever security
 * context that service holds. A few obsolete members do their own work against the database taken
 * from the transaction manager. RemoveItemAccesses points an item at the permission named "Empty
 * Permission". SetNamedPermission swaps an item's permission for a named one its item type allows.
 * Both remove a private permission the item held before. Item types come from ICacheItemType,
 * looked up by id, by name or from the item element.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Security;

namespace Aras.Server.Core
{
    public class Permissions : CCProxy, Aras.Server.Core.Abstractions.IPermissions
    {
        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly Aras.Server.Core.Abstractions.Internal.IDelete _delete;
        private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly IIdentityModule _identity;
        private readonly Aras.Server.Core.Abstractions.Internal.IPermissions _permissions;
        private readonly ITransactionManager _traansactionManager;
        private readonly IGetIdentityListDb _getIdentityListDb;

        /// <summary>
        /// The constructor is internal; PublicApiModule registers the class with a constructor
        /// finder over non-public instance constructors, which is how the Autofac container builds
        /// it. Each dependency is stored as given, with no null checks.
        /// </summary>
        internal Permissions(
            ICache cache,
            ICacheItemType cacheItemType,
            Aras.Server.Core.Abstractions.Internal.IDelete delete,
            Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup,
            IIdentityModule identity,
            Aras.Server.Core.Abstractions.Internal.IPermissions permissions,
            ITransactionManager transactionManager,
            IGetIdentityListDb getIdentityListDb)
        {
            _cache = cache;
            _cacheItemType = cacheItemType;
            _delete = delete;
            _errorLookup = errorLookup;
            _identity = identity;
            _permissions = permissions;
            _traansactionManager = transactionManager;
            _getIdentityListDb = getIdentityListDb;
        }

        /// <inheritdoc />
        public string AliasIdentitiesList => _permissions.CurrentSecurityPermissions.AliasIdentitiesList;
        /// <inheritdoc />
        public string IdentitiesList => _permissions.CurrentSecurityPermissions.IdentitiesList;

        /// <inheritdoc />
        [Obsolete("Obsolete since 14.0. Use Permissions.IdentitiesList.", false)]
        public void GetIdentityList(XmlDocument itemDom, XmlDocument responseDom)
        {
            _permissions.GetIdentityList(itemDom, responseDom);
        }

        /// <inheritdoc />
        public string GetIdentityListId(string identitiesList)
        {
           // Resolves the id through IGetIdentityListDb rather than the internal permissions
           // service.
           return _getIdentityListDb.GetIdentityListId(identitiesList);
        }

        /// <inheritdoc />
        public void ResetItemAccessInternal(XmlDocument itemDom, XmlDocument responseDom)
        {
            // Makes the same call as the obsolete ResetItemAccess overload further down, but
            // without ref parameters.
            _permissions.ResetItemAccess(itemDom, responseDom);
        }

        /// <inheritdoc />
        public void ResetAllItemsAccessInternal(XmlDocument itemDom, XmlDocument responseDom)
        {
            _permissions.ResetAllItemsAccess(itemDom, responseDom);
        }

        /// <inheritdoc />
        public void ValidateUser(XmlDocument validateDom, XmlDocument responseDom)
        {
            _permissions.ValidateUser(validateDom, responseDom);
        }

        /// <inheritdoc />
        public void ErrorIfNotSuperUser(string operation)
        {
            _permissions.ErrorIfNotSuperUser(operation);
        }

        /// <inheritdoc />
        public bool IdentityListHasId(string identityList, string id1)
        {
            // A null or empty id returns false before IdentitySQLListHasId is called, so
            // IdentityListHasId(list, "") is false for any list.
            if (String.IsNullOrEmpty(id1))
            {
                return false;
            }

            return _permissions.CurrentSecurityPermissions.IdentitySQLListHasId(identityList, id1);
        }

        /// <inheritdoc />
        public bool IdentityListHasId(string identityList, string id1, string id2)
        {
            // Unlike the one-id overload, this one has no empty check: both ids go straight to
            // IdentitySQLListHasId.
            return _permissions.CurrentSecurityPermissions.IdentitySQLListHasId(identityList, id1, id2);
        }

        /// <inheritdoc />
        public bool UserHasRootIdentity()
        {
            return _permissions.CurrentSecurityPermissions.UserHasRootIdentity();
        }

        /// <inheritdoc />
        public bool UserHasAdminIdentity()
        {
            return _permissions.CurrentSecurityPermissions.UserHasAdminIdentity();
        }

        /// <inheritdoc />
        public bool UserHasRootOrAdminIdentity()
        {
            return _permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity();
        }

        /// <inheritdoc />
        public IDisposable GrantIdentity(Identity identity)
        {
            // The IDisposable is whatever CurrentSecurityPermissions returns; this wrapper keeps
            // no reference to it.
            return _permissions.CurrentSecurityPermissions.GrantIdentity(identity);
        }

        /// <inheritdoc />
        public IDisposable RevokeIdentity(Identity identity)
        {
            return _permissions.CurrentSecurityPermissions.RevokeIdentity(identity);
        }

        /// <inheritdoc />
        public string GetIdentitiesList(IInnovatorDatabase innovatorDatabase, string userId)
        {
            return _permissions.GetIdentitiesList(innovatorDatabase, userId);
        }

        /// <inheritdoc />
        public string[] GetDescendantIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
        {
            return _permissions.GetDescendantIdentityIds(innovatorDatabase, identityIds);
        }

        /// <inheritdoc />
        public string[] GetAncestorIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds)
        {
            return _permissions.GetAncestorIdentityIds(innovatorDatabase, identityIds);
        }

        /// <inheritdoc />
        public IReadOnlyCollection<UsersWithAccessToItem> GetUsersWithAccessToItems(
            GetUsersWithAccessToItemsContext context)
        {
            return _permissions.GetUsersWithAccessToItems(context);
        }

        /// <inheritdoc />
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public bool GetPermissions(
            string? itemId,
            string? itemTypeId,
            string? permissionType,
            XmlDocument? outDom)
        {
            // Resolves the item type from the cache by id, then wraps itemId in a one-element
            // array because CheckPermissions takes a list of ids.
            var itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);

            // The permission name is mapped by StringToPermissionType. The method returns true
            // whenever CheckPermissions comes back without throwing, and outDom is not written.
            _permissions.CheckPermissions(itemType, new[] { itemId }, permissionType.StringToPermissionType());
            return true;
        }

        /// <inheritdoc />
        [Obsolete("Obsolete since 11 or earlier. Do not use in server core.")]
        public bool GetPermissionsEx(
            XmlElement itemType,
            string itemId,
            string identityList,
            string permissionType)
        {
            // Each argument is checked for null before any lookup, so a null fails with
            // ArgumentNullException naming that parameter.
            if (itemType == null)
            {
                throw new ArgumentNullException(nameof(itemType));
            }

            if (itemId == null)
            {
                throw new ArgumentNullException(nameof(itemId));
            }

            if (identityList == null)
            {
                throw new ArgumentNullException(nameof(identityList));
            }

            if (permissionType == null)
            {
                throw new ArgumentNullException(nameof(permissionType));
            }

            // The item type is fetched again from the cache by the element's name attribute, and
            // the list is split on commas without trimming: "A,B" gives {"A","B"}, while "A, B"
            // gives {"A"," B"}. The last argument is passed as null.
            return _permissions.GetPermissionsEx(
                _cacheItemType.GetItemType(CriteriaType.Name, itemType.GetAttribute("name")),
                itemId,
                identityList.Split(','),
                permissionType.StringToPermissionType(),
                null);
        }

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void ResetItemAccess(
            ref XmlDocument itemDom,
            ref XmlDocument responseDom)
        {
            // Same call as ResetItemAccessInternal; the ref parameters are only read, never
            // reassigned.
            _permissions.ResetItemAccess(itemDom, responseDom);
        }

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void RemovePrivatePermission(
            ref string permissionId,
            ref XmlDocument responseDom)
        {
            // permissionId is only read; responseDom receives whatever the internal removal writes
            // into it.
            _permissions.RemovePrivatePermissionInternal(permissionId, responseDom);
        }

        /// <summary>
        /// Points the item's row at the permission named Empty Permission, clears the cached copy
        /// and then removes the permission the item held before.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void RemoveItemAccesses(
            ref string itemId,
            ref string itemTypeName)
        {
            var db = _traansactionManager.InnovatorDatabase;
            var itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
            var instanceDataTableName = itemType.InstanceData;
            // The current permission id is read before the UPDATE below, because afterwards the
            // row points at Empty Permission and the old id can no longer be read from it.
            var itemPermId = _permissions.GetItemPermissionId(itemType, itemId);


            // {0} is the item type's instance table and {1} the PERMISSION table; the nested
            // SELECT finds the permission by @name.
            const string queryString = " UPDATE {0} SET [permission_id]=(   SELECT [id] FROM {1}   WHERE [name]=@name)  WHERE id=@id";

            var commandParameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, itemId },
                { "@name", InnovatorDataType.string_, "Empty Permission" }
            };
            db.ExecuteSQL(
                string.Format(queryString, db.GetTableName(instanceDataTableName), db.GetTableName("PERMISSION")),
                commandParameters);
            // needed for cached item
            _cache.ClearCachedItemById(itemTypeName, itemId);
            // The removal runs only when the item had a permission id; its output goes into a new
            // document that is not read afterwards.
            if (!string.IsNullOrEmpty(itemPermId))
            {
                var privatePermmissionDom = BaseXml.CreateNewXMLDocument();
                _permissions.RemovePrivatePermissionInternal(itemPermId, privatePermmissionDom);
            }
        }

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void ResetAllItemsAccess(
            ref XmlDocument itemDom,
            ref XmlDocument responseDom)
        {
            _permissions.ResetAllItemsAccess(itemDom, responseDom);
        }

        /// <summary>
        /// Replaces the item's permission with the one named permissionName, which must be linked
        /// to the item's type through Allowed_Permission.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        public void SetNamedPermission(
            ref XmlElement item,
            string permissionName)
        {
            var itemId = XmlItem.GetNotEmptyId(item, _errorLookup);
            var itemType = _cacheItemType.GetItemType(item);
            var itemTypeName = itemType.Name;
            var itemTypeId = itemType.Id;
            var tableName = _traansactionManager.InnovatorDatabase.GetTableName(itemType.InstanceData);
            var responseDom = BaseXml.CreateNewXMLDocument();
            // The caller must hold CanChangeAccess on the item before the new permission is looked
            // up at all.
            _permissions.CheckPermissions(itemType, new[] { itemId }, PermissionType.CanChangeAccess);
            var db = _traansactionManager.InnovatorDatabase;
            var tableName_permission = db.GetTableName("Permission");

            // Matches a permission by name that has an Allowed_Permission row with the item type
            // as source_id and the permission as related_id.
            var getPermissionByNameSql =
                " SELECT pt.id id " +
                " FROM " + db.GetTableName("Allowed_Permission") + " apt, " + tableName_permission + " pt " +
                " WHERE apt.source_id=@id" +
                " AND apt.related_id=pt.id" +
                "    AND pt.name=@name";
            var qsCommandParameters = new InnovatorDBCommandParameterCollection
                { { "@id", InnovatorDataType.item_, itemTypeId }, { "@name", InnovatorDataType.string_, permissionName } };
            var itemTypePermissions = db.ExecuteSelectCommand(getPermissionByNameSql, qsCommandParameters);
            // When nothing matches, the open transactions are rolled back before the exception, so
            // earlier work in them is not kept.
            if (itemTypePermissions.Eof)
            {
                _traansactionManager.RollbackTransactions();
                throw new InnovatorServerException(
                    FaultCodes.Aras_GeneralServerFault,
                    $"Permission \"{permissionName}\" is not allowed for {itemTypeName}");
            }

            var transformedPermId = itemTypePermissions.GetValue<string>("id");


            // Reads the item's current permission and its private flag; db.sqlNull() with
            // @str_zero turns a null is_private into "0".
            getPermissionByNameSql = "SELECT it.permission_id permission_id, " + db.sqlNull() + "(pt.is_private,@str_zero) is_private " +
                                     " FROM " + tableName + " it, " + tableName_permission + " pt " +
                                     " WHERE it.id=@id AND it.permission_id=pt.id";
            // The collection is cleared and reused, so the earlier @name value does not carry into
            // this query.
            qsCommandParameters.Clear();
            qsCommandParameters.Add("@id", InnovatorDataType.item_, itemId);
            qsCommandParameters.Add("@str_zero", InnovatorDataType.string_, "0");
            itemTypePermissions = db.ExecuteSelectCommand(getPermissionByNameSql, qsCommandParameters);
            // Only the exact string "1" counts as private; null, "0" and an empty string all give
            // false.
            var isPrivate = string.Equals(
                "1",
                itemTypePermissions["is_private", string.Empty]?.ToString(),
                StringComparison.Ordinal);

            var oldItemPermissionId = itemTypePermissions.GetValue<string>("permission_id");

            // compare by Id
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // Ids that differ only in case count as equal, so "abc" and "ABC" skip both the update
            // and the delete.
            if (!comparer.Equals(oldItemPermissionId, transformedPermId))
            {
                getPermissionByNameSql = "UPDATE " + tableName + " SET [permission_id]=@permission_id WHERE [id]=@id";
                var updateParameters = new InnovatorDBCommandParameterCollection
                    { { "@permission_id", InnovatorDataType.item_, transformedPermId }, { "@id", InnovatorDataType.item_, itemId } };
                db.ExecuteSQL(getPermissionByNameSql, updateParameters);

                if(isPrivate)
                {
                    // The old permission is deleted only when it was private, and only after the
                    // row has been moved to the new one; a non-private one is left in place.
                    _delete.DeleteItem("Permission", new[] { oldItemPermissionId });
                }
            }
            // The XML item gets the new permission_id in every case, including when the database
            // already held it.
            XmlItem.SetItemProperty(item, "permission_id", transformedPermId);
        }

        /// <inheritdoc />
        [Obsolete("Obsolete starting from 9.3 SP5. Use ErrorIfNotSuperUser instead.", true)]
        public void error_if_not_superuser(string operation)
        {
            _permissions.ErrorIfNotSuperUser(operation);
        }

        /// <inheritdoc />
        [Obsolete("Obsolete starting from 9.3", false)]
        public bool set_error_if_not_superuser(XmlDocument outdom, string operation, bool adminOk)
        {
            // adminOk is passed through, so ThrowErrorIfNotSuperUser decides whether an admin
            // identity is enough. Reaching the return means no error was thrown.
            _permissions.CurrentSecurityPermissions.ThrowErrorIfNotSuperUser(_errorLookup, operation, adminOk);
            return true;
        }

        /// <inheritdoc />
        [Obsolete("Obsolete starting from 9.4", false)]
        public string[] GetLoginInfoByUserLoginName(string loginName)
        {
            // Reads login_name and logon_enabled from the USER table, with the login bound as
            // @login_name.
            const string requestStr = @"SELECT login_name, logon_enabled 
FROM   {0} 
WHERE  login_name = @login_name ";

            var innovatorDatabase = _traansactionManager.InnovatorDatabase;
            var commandParameters = new InnovatorDBCommandParameterCollection();
            commandParameters.Add("@login_name", InnovatorDataType.string_, loginName);
            var userOfCurrentLogin =
                innovatorDatabase.ExecuteSelectCommand(
                    string.Format(requestStr, innovatorDatabase.GetTableName("USER")), commandParameters);

            // When no row matches, the method raises ItemNotFoundException for a User sought by
            // name.
            if (userOfCurrentLogin.Eof)
            {
                throw ItemNotFoundException.Create(
                    _errorLookup,
                    new FailedItemDetails("User", CriteriaType.Name, loginName));
            }

            // Returns two values from the current row: the stored login name, then logon_enabled
            // as text, with "0" as the indexer's default.
            return new[]
            {
                userOfCurrentLogin.GetValue<string>("login_name"), userOfCurrentLogin["logon_enabled", "0"]?.ToString()
            };
        }

        /// <inheritdoc />
        [Obsolete("Obsolete since 11.0 SP11. Use CallContext.IdentityModule.GetIdentityIdByName(string) instead.", true)]
        public string GetIdentityIDbyName(string name)
        {
            // Forwards to the identity module; this is the only use of _identity in the class.
            return _identity.GetIdentityIdByName(name);
        }
    }
}
