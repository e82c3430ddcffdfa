/*
 * Report section giving the parent item's id, name and type together with a disclaimer note, all
 * serialized as plain strings.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class SrcAccessInEffectSection
    {
        [DataMember]
        public string ParentItemId { get; set; }

        [DataMember]
        public string ParentItemName { get; set; }

        [DataMember]
        public string ParentItemType { get; set; }

        [DataMember]
        public string DisclaimerNote { get; set; }
    }
}
