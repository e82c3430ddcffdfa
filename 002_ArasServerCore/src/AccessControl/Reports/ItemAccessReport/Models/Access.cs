/*
 * Report entry pairing an identity, and optionally a role, with the access rights that apply to
 * it, serialized as a data contract without an XML namespace. The constructor copies every flag
 * from an AccessInfo, and identity and role default to null.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class Access
    {
        [DataMember]
        internal Identity Identity { get; set; }

        /// <summary>
        /// EmitDefaultValue=false omits the Role element from the XML when no role is set. A null
        /// Identity is still written.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        internal Identity Role { get; set; }

        [DataMember]
        internal bool CanGet { get; set; }

        [DataMember]
        internal bool CanUpdate { get; set; }

        [DataMember]
        internal bool CanDiscover { get; set; }

        [DataMember]
        internal bool CanChangeAccess { get; set; }

        [DataMember]
        internal bool CanDelete { get; set; }

        [DataMember]
        internal bool ShowPermissionsWarning { get; set; }

        internal Access(AccessInfo accessInfo, Identity identity = null, Identity role = null)
        {
            Identity = identity;
            Role = role;

            CanChangeAccess = accessInfo.CanChangeAccess;
            CanDelete = accessInfo.CanDelete;
            CanDiscover = accessInfo.CanDiscover;
            CanGet = accessInfo.CanGet;
            CanUpdate = accessInfo.CanUpdate;
            ShowPermissionsWarning = accessInfo.ShowPermissionsWarning;
        }
    }
}
