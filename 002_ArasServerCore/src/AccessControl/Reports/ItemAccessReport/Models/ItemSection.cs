/*
 * Header section of the report for the item: its type label, name and state. It also holds the
 * creator, owner, manager and team, each serialized as a nested Identity element.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ItemSection
    {
        [DataMember]
        internal string ItemTypeLabel { get; set; }

        [DataMember]
        internal string ItemName { get; set; }

        [DataMember]
        internal string State { get; set; }

        [DataMember]
        internal Identity Creator { get; set; }

        [DataMember]
        internal Identity Owner { get; set; }

        [DataMember]
        internal Identity Manager { get; set; }
        
        [DataMember]
        internal Identity Team { get; set; }
    }
}
