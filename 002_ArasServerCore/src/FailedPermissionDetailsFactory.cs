/*
 * Chooses the permission detail class for an item type. Item types whose MorphaeSourceIds include
 * one fixed id get the subclass that words delete failures differently; all others get the base
 * class.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.PermissionsImplementation;

namespace Aras.Server.Core
{
    internal static class FailedPermissionDetailsFactory
    {
        internal static FailedPermissionDetails Create(PermissionType permissionType, ItemTypeInfo itemTypeInfo, IList<string> itemIds)
        {
            if (itemTypeInfo.MorphaeSourceIds.Contains("930ACA5CE9AC49708F730EEDFE9AB885"))
            {
                return new XClassifiableItemXClassFailedPermissionDetails(permissionType, itemTypeInfo.Name, itemIds);
            }
            return new FailedPermissionDetails(permissionType, itemTypeInfo.Name, itemIds);
        }
    }
}
