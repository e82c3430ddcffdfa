/*
 * Declares the identity and permission contract for the current user. It covers identity lists as
 * strings, root and admin checks, temporary grants and revokes, and identity hierarchy lookups
 * against a database that the caller passes in. GrantIdentity and RevokeIdentity return
 * IDisposable handles, so wrapping them in a using block restores the identities even when an
 * exception is thrown. Members marked Obsolete with true, error_if_not_superuser and
 * GetIdentityIDbyName, fail to compile when called; the other obsolete members only warn.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Security;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Identities and permissions of the current user (CallContext.Permissions).
    /// </summary>
    public interface IPermissions
    {
        /// <summary>
        /// AliasIdentitiesList and IdentitiesList are read-only string properties, so callers read
        /// these lists but cannot set them through this interface.
        /// </summary>
        string AliasIdentitiesList { get; }

        string IdentitiesList { get; }

        [Obsolete("Obsolete since 14.0. Use Permissions.IdentitiesList.", false)]
        void GetIdentityList(XmlDocument itemDom, XmlDocument responseDom);

        string GetIdentityListId(string identitiesList);

        void ResetItemAccessInternal(XmlDocument itemDom, XmlDocument responseDom);

        void ResetAllItemsAccessInternal(XmlDocument itemDom, XmlDocument responseDom);

        void ValidateUser(XmlDocument validateDom, XmlDocument responseDom);

        /// <summary>
        /// Throws when the user has neither the root nor the admin identity.
        /// </summary>
        void ErrorIfNotSuperUser(string operation);

        bool IdentityListHasId(string identityList, string id1);

        /// <summary>
        /// This overload checks two IDs against one list in a single call.
        /// </summary>
        bool IdentityListHasId(string identityList, string id1, string id2);

        bool UserHasRootIdentity();

        bool UserHasAdminIdentity();

        /// <summary>
        /// The combined check folds the two single checks above into one call.
        /// </summary>
        bool UserHasRootOrAdminIdentity();

        /// <summary>
        /// Adds the identity to the identities of the user until the result is disposed.
        /// </summary>
        IDisposable GrantIdentity(Identity identity);

        /// <summary>
        /// Removes the identity from the identities of the user until the result is disposed.
        /// </summary>
        IDisposable RevokeIdentity(Identity identity);

        /// <summary>
        /// Unlike the IdentitiesList property, this method takes the database and the user ID
        /// explicitly, so the list is built for whichever user ID is passed.
        /// </summary>
        string GetIdentitiesList(IInnovatorDatabase innovatorDatabase, string userId);

        /// <summary>
        /// This method and GetAncestorIdentityIds both take a batch of identity IDs and return an
        /// array of IDs, using the database that is passed in.
        /// </summary>
        string[] GetDescendantIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds);

        string[] GetAncestorIdentityIds(IInnovatorDatabase innovatorDatabase, string[] identityIds);

        IReadOnlyCollection<UsersWithAccessToItem> GetUsersWithAccessToItems(GetUsersWithAccessToItemsContext context);

        /// <summary>
        /// All four parameters are annotated nullable, so the signature allows null for any of
        /// them.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        bool GetPermissions(string? itemId, string? itemTypeId, string? permissionType, XmlDocument? outDom);

        [Obsolete("Obsolete since 11 or earlier. Do not use in server core.")]
        bool GetPermissionsEx(XmlElement itemType, string itemId, string identityList, string permissionType);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void ResetItemAccess(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void RemovePrivatePermission(ref string permissionId, ref XmlDocument responseDom);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void RemoveItemAccesses(ref string itemId, ref string itemTypeName);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void ResetAllItemsAccess(ref XmlDocument itemDom, ref XmlDocument responseDom);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void SetNamedPermission(ref XmlElement item, string permissionName);

        /// <summary>
        /// Passing true to Obsolete makes any call a compile error; the message names
        /// ErrorIfNotSuperUser as the replacement.
        /// </summary>
        [Obsolete("Obsolete starting from 9.3 SP5. Use ErrorIfNotSuperUser instead.", true)]
        void error_if_not_superuser(string operation);

        [Obsolete("Obsolete starting from 9.3", false)]
        bool set_error_if_not_superuser(XmlDocument outdom, string operation, bool adminOk);

        [Obsolete("Obsolete starting from 9.4", false)]
        string[] GetLoginInfoByUserLoginName(string loginName);

        /// <summary>
        /// Any call fails to compile; callers must switch to the identity module method named in
        /// the message.
        /// </summary>
        [Obsolete("Obsolete since 11.0 SP11. Use CallContext.IdentityModule.GetIdentityIdByName(string) instead.", true)]
        string GetIdentityIDbyName(string name);
    }
}
