/*
 * One method row of the report, giving the method's id, name and type and its event name, all as
 * serialized strings.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ItemMethodReportRow
    {
        [DataMember]
        public string MethodId { get; set; }

        [DataMember]
        public string MethodName { get; set; }

        [DataMember]
        public string EventName { get; set; }

        [DataMember]
        public string MethodType { get; set; }
    }
}
