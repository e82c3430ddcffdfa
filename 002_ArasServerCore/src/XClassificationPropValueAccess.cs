/*
 * Holds one identity's access entry for a property-value permission: the entry id, the identity
 * id, and a table saying whether get, update and change-access are each granted.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    internal class XClassificationPropValueAccess
    {
        internal string Id { get; }

        internal string IdentityId { get; }

        internal Dictionary<XClassificationPropValuePermissionType, bool> PermissionTypes { get; }

        internal XClassificationPropValueAccess(string id, string identityId, bool canGet, bool canUpdate, bool canChangeAccess)
        {
            Id = id;
            IdentityId = identityId;
            // Each of the three types receives a key here, so reading any of them finds a value
            // unless the key is later removed.
            PermissionTypes = new Dictionary<XClassificationPropValuePermissionType, bool>
            {
                { XClassificationPropValuePermissionType.Can_Get, canGet },
                { XClassificationPropValuePermissionType.Can_Update, canUpdate },
                { XClassificationPropValuePermissionType.Can_Change_Access, canChangeAccess }
            };
        }
    }
}
