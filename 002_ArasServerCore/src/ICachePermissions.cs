/*
 * Permission and attribute lookups for access control: permission lists by item type id, a single
 * permission by id, read-only attribute collections, and one item attribute by name.
 */
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core
{
    /// <summary>
    /// Cached permissions, access policy environment attributes and item attributes.
    /// </summary>
    internal interface ICachePermissions
    {
        PermissionsList GetAllowedPermissionsList(string itemTypeId);
        PermissionInfo GetPermissionById(string permissionId);
        IReadOnlyCollection<EnvironmentAttributeInfo> GetPolicyAccessEnvironmentAttributes();
        ItemAttributeInfo GetItemAttributeByName(string itemAttributeNameToSearch);
        IReadOnlyCollection<ItemAttributeInfo> GetItemAttributes();
    }
}
