using System;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// What the OData layer knows of a property: its name, data type and, for an item property,
    /// the name of the item type it points at.
    /// </summary>
    internal class InnovatorPropertyInfo
    {
        internal InnovatorPropertyInfo(string name, InnovatorDataType type, string dataSourceItemTypeName = null)
        {
            Name = name;
            Type = type;
            DataSourceItemTypeName = dataSourceItemTypeName;
        }

        internal string Name { get; }

        internal InnovatorDataType Type { get; }

        internal string DataSourceItemTypeName { get; }

        /// <summary>
        /// xProperty names start with "xp-", in any case.
        /// </summary>
        internal bool IsXProperty => Name.StartsWith("xp-", StringComparison.OrdinalIgnoreCase);
    }
}
