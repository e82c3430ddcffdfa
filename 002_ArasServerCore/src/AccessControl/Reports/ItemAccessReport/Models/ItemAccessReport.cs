/*
 * Root of the item access report that SerializeToXmlDocument turns into XML. It groups the item
 * details, the active permission, the DAC permissions, the active MAC policies, the item methods
 * and the source access note. Each group is serialized as its own element without an XML
 * namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ItemAccessReport
    {
        [DataMember]
        internal ItemSection ItemSection { get; set; }

        [DataMember]
        internal ActivePermissionSection ActivePermissionSection { get; set; }

        [DataMember]
        internal IEnumerable<ActiveDacPermission> ActiveDacPermissionSection { get; set; }
        
        [DataMember]
        internal ActiveMacPolicySection ActiveMacPolicySection { get; set; }

        [DataMember]
        internal ItemMethodSection ItemMethodSection { get; set; }

        [DataMember]
        internal SrcAccessInEffectSection SrcAccessInEffectSection { get; set; }
    }
}
