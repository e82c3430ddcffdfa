/*
 * Report section naming a permission by name and id and listing its accesses in two groups, system
 * and team. It is used both at the report's top level and inside each DAC row.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class ActivePermissionSection
    {
        [DataMember]
        internal string Name { get; set; }

        [DataMember]
        internal string Id { get; set; }

        [DataMember]
        internal IEnumerable<Access> SystemAccesses { get; set; }

        [DataMember]
        internal IEnumerable<Access> TeamAccesses { get; set; }
    }
}
