/*
 * Report section wrapping the rows that list each MAC policy active for the item, serialized as
 * one element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ActiveMacPolicySection
    {
        [DataMember]
        internal IEnumerable<ItemActiveMacPolicyReportRow> ItemActiveMacPolicyReportRows { get; set; }
    }
}
