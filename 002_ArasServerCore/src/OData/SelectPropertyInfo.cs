using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// One entry of $select: a property name, for an xProperty optionally followed by the parts of
    /// it to return in parentheses, spelled as in an AML select: xp-size($value,@defined_as,@permission_id).
    /// Without parts only the value is returned.
    /// </summary>
    internal sealed class SelectPropertyInfo : ISelectPropertyInfo
    {
        private readonly IList<string> _parts;

        public SelectPropertyInfo(string name, IList<string> parts)
        {
            Name = name;
            _parts = parts;
        }

        public string Name { get; }

        public bool NeedGetValue => _parts.Count == 0 || _parts.Contains("$value");

        public bool NeedGetDefinedAs => _parts.Contains("@defined_as");

        public bool NeedGetPermissionId => _parts.Contains("@permission_id");

        public bool IsXProperty => Name.StartsWith("xp-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The entry as the select attribute of AML takes it.
        /// </summary>
        public string GetStringRepresentation()
        {
            return _parts.Count == 0 ? Name : Name + "(" + string.Join(",", _parts) + ")";
        }
    }
}
