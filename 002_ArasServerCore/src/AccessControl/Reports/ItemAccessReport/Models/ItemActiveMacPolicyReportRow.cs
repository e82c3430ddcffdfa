/*
 * One active MAC policy row with id, name and description. Id is public and the other members are
 * internal, and all three are serialized.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ItemActiveMacPolicyReportRow
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        internal string Name { get; set; }

        [DataMember]
        internal string Description { get; set; }
    }
}
