/*
 * Permission failure exception with the fault code Server.InsufficientPermissionsException. It
 * carries the failed permission details, which ToSoapFault adds under the fault's detail node.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// An exception from the Innovator system.
    /// </summary>
    public class InsufficientPermissionsException : InnovatorServerException
    {
        internal InsufficientPermissionsException(string faultString, IExceptionDetail failedPermissions)
            : base(new XmlQualifiedName("Server.InsufficientPermissionsException", "SOAP-ENV"), faultString, failedPermissions)
        {
        }

        /// <summary>
        /// With details, the lookup receives their PermissionTypeToString, so a subclass's wording
        /// appears in the message. Without details, the lookup gets no argument.
        /// </summary>
        internal static InsufficientPermissionsException Create(Abstractions.Internal.IErrorLookup errLookup, FailedPermissionDetails permissionDetails)
        {
            return new InsufficientPermissionsException(permissionDetails == null ? errLookup.Lookup("Aras.Server.Core.InsufficientPermissionsException") : errLookup.Lookup("Aras.Server.Core.InsufficientPermissionsException", permissionDetails.PermissionTypeToString), permissionDetails);
        }

        /// <summary>
        /// Uses the given fault string as it is, with no lookup.
        /// </summary>
        internal static InsufficientPermissionsException Create(string faultString, FailedPermissionDetails permissionDetails)
        {
            return new InsufficientPermissionsException(faultString, permissionDetails);
        }

        public InsufficientPermissionsException()
        {
        }

        public InsufficientPermissionsException(string message, Exception innerException) : base(message, innerException) { }

        public InsufficientPermissionsException(string message) : base(message) { }
    }
}
