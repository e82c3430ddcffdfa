/*
 * Converts between PermissionType values and their snake_case names, using one hand-written table
 * and its inverse, which is built when the type is initialized. ToString throws
 * NotSupportedException for a value not in the table, while TryParse returns false.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.PermissionsImplementation
{
    static class PermissionTypeConvert
    {
        private static readonly IDictionary<string, PermissionType> StringToPermissionTypeMapping = new Dictionary<string, PermissionType>
        {
            { "can_get", PermissionType.CanGet },
            { "can_add", PermissionType.CanAdd },
            { "can_discover", PermissionType.CanDiscover },
            { "can_update", PermissionType.CanUpdate },
            { "can_delete", PermissionType.CanDelete },
            { "can_change_access", PermissionType.CanChangeAccess },
        };

        /// <summary>
        /// This works because each PermissionType appears once in the first table; ToDictionary
        /// throws on duplicate keys.
        /// </summary>
        private static readonly IDictionary<PermissionType, string> PermissionTypeToStringMapping =
            StringToPermissionTypeMapping.ToDictionary(x => x.Value, x => x.Key);

        internal static string ToString(PermissionType permissionType)
        {
            if (!PermissionTypeToStringMapping.TryGetValue(permissionType, out string result))
            {
                throw new System.NotSupportedException($"PermissionType = '{permissionType}' can not be converted to string");
            }

            return result;
        }

        internal static bool TryParse(string permissionTypeString, out PermissionType permissionType)
        {
            // Null input returns false with None. An unknown or differently cased string such as
            // "CAN_GET" returns false, and TryGetValue then sets permissionType to the enum's
            // default value.
            permissionType = PermissionType.None;
            return permissionTypeString != null && StringToPermissionTypeMapping.TryGetValue(permissionTypeString, out permissionType);
        }
    }
}
