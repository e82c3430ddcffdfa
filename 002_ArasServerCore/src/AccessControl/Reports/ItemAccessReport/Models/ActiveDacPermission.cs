/*
 * One row of the report's DAC section. It describes, for a root item, the DAC, DRF, root
 * permission, applied state filter and team in force, together with the active permission section
 * they produce. All members are serialized strings or nested report types.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ActiveDacPermission
    {
        [DataMember]
        internal string RootItemId { get; set; }

        [DataMember]
        internal string RootItemName { get; set; }

        [DataMember]
        internal string RootItemTypeId { get; set; }

        [DataMember]
        internal string RootItemTypeName { get; set; }

        [DataMember]
        internal string DacId { get; set; }

        [DataMember]
        internal string DacName { get; set; }

        [DataMember]
        internal string DrfId { get; set; }

        [DataMember]
        internal string DrfName { get; set; }

        [DataMember]
        internal string RootPermissionId { get; set; }

        [DataMember]
        internal string RootPermissionName { get; set; }

        [DataMember]
        internal string AppliedStateFilter { get; set; }

        [DataMember]
        internal Identity Team { get; set; }

        [DataMember]
        internal ActivePermissionSection ActivePermission { get; set; }
    }
}
