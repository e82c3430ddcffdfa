/*
 * Identity reference used throughout the report, holding id, name and type. The second constructor
 * copies id and name from an IdentityInfo and sets the type to "Identity" unless another type is
 * passed.
 */
using System.Runtime.Serialization;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models
{
    [DataContract(Namespace = "")]
    internal class Identity
    {
        [DataMember]
        internal string Id { get; set; }

        [DataMember]
        internal string Name { get; set; }

        [DataMember]
        internal string Type { get; set; }

        internal Identity()
        {
        }

        internal Identity(IdentityInfo identityInfo, string type = "Identity")
        {
            Id = identityInfo.Id;
            Name = identityInfo.Name;
            Type = type;
        }
    }
}
