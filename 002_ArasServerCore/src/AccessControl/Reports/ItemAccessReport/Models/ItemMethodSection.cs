/*
 * Report section holding the list of method rows for the item, serialized as one element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ItemMethodSection
    {
        [DataMember]
        public List<ItemMethodReportRow> ItemMethodReportRows { get; set; }
    }
}
