/*
 * Permission details that word a failed delete as "unclassify/get_isclassified" in the fault
 * message and keep the base wording for every other permission type. ToXmlElement is inherited, so
 * the XML type attribute for a delete is still can_delete.
 */
using System.Collections.Generic;
using Aras.Server.Core.PermissionsImplementation;

namespace Aras.Server.Core
{
    internal class XClassifiableItemXClassFailedPermissionDetails : FailedPermissionDetails
    {
        internal XClassifiableItemXClassFailedPermissionDetails(PermissionType permissionType, string itemTypeName, IList<string> itemIds) : base(permissionType, itemTypeName, itemIds)
        {
        }

        internal override string PermissionTypeToString
        {
            get
            {
                string permissionTypeString;
                if (_permissionType == PermissionType.CanDelete)
                {
                    permissionTypeString = "unclassify/get_isclassified";
                }
                else
                {
                    permissionTypeString = base.PermissionTypeToString;
                }
                return permissionTypeString;
            }
        }
    }
}
