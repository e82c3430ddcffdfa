/*
 * Describes a failed permission check, made up of the permission type, the item type name and the
 * item ids, and renders it in two forms. One is a readable verb used in the fault message; the
 * other is an af:permission element placed under the SOAP fault's detail node.
 * InsufficientPermissionsException.Create reads PermissionTypeToString, and
 * InnovatorServerException.ToSoapFault calls ToXmlElement with the fault document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Aras.Server.Core.PermissionsImplementation;

namespace Aras.Server.Core
{
    internal class FailedPermissionDetails : IExceptionDetail
    {
        /// <summary>
        /// Protected, so the subclass can change the wording for one permission type.
        /// </summary>
        protected readonly PermissionType _permissionType;
        private readonly string _itemTypeName;

        /// <summary>
        /// Gives plain words for the five listed permission types and defers to
        /// PermissionTypeConvert for any other type.
        /// </summary>
        internal virtual string PermissionTypeToString
        {
            get
            {
                string permissionTypeString;
                switch (_permissionType)
                {
                    case PermissionType.CanAdd:
                        permissionTypeString = "add";
                        break;
                    case PermissionType.CanUpdate:
                        permissionTypeString = "update";
                        break;
                    case PermissionType.CanDelete:
                        permissionTypeString = "delete";
                        break;
                    case PermissionType.CanChangeAccess:
                        permissionTypeString = "change access";
                        break;
                    case PermissionType.CanGet:
                        permissionTypeString = "get";
                        break;
                    default:
                        permissionTypeString = PermissionTypeConvert.ToString(_permissionType);
                        break;
                }
                return permissionTypeString;
            }
        }

        internal FailedPermissionDetails(PermissionType permissionType, string itemTypeName, IList<string> itemIds)
        {
            _permissionType = permissionType;
            _itemTypeName = itemTypeName;
            ItemIds = itemIds;
        }

        public IList<string> ItemIds { get; }

        public string GetNameOfDetail { get; set; }

        /// <summary>
        /// Requires faultDom to be an XmlDocument, because it is cast so the element is created in
        /// the document that will hold it.
        /// </summary>
        public IXPathNavigable ToXmlElement(IXPathNavigable faultDom)
        {
            XmlElement permissionElement = ((XmlDocument)faultDom).CreateElement("af", "permission", "http://www.vendor.example/InnovatorFault");

            string permissionTypeText;
            // Unlisted permission types are written as "unknown" here, whereas
            // PermissionTypeToString converts them.
            switch (_permissionType)
            {
                case PermissionType.CanAdd:
                    permissionTypeText = "can_add";
                    break;
                case PermissionType.CanChangeAccess:
                    permissionTypeText = "can_change_access";
                    break;
                case PermissionType.CanDelete:
                    permissionTypeText = "can_delete";
                    break;
                case PermissionType.CanGet:
                    permissionTypeText = "can_get";
                    break;
                case PermissionType.CanUpdate:
                    permissionTypeText = "can_update";
                    break;
                default:
                    permissionTypeText = "unknown";
                    break;
            }

            permissionElement.SetAttribute("af:type", permissionTypeText);
            // The item type and id attributes are left out when they are empty. Ids are joined
            // with commas, so ids A and B give "A,B".
            if (!string.IsNullOrEmpty(_itemTypeName))
            {
                permissionElement.SetAttribute("af:itemtype", _itemTypeName);
            }

            if (ItemIds.Count > 0)
            {
                permissionElement.SetAttribute("af:id", string.Join(",", ItemIds));
            }
            return permissionElement;
        }
    }
}
