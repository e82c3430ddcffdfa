/*
 * Describes an xProperty column: its name, data type, size limits, flags, default value and
 * private permission behavior. Both constructors set Nullable and Sparse to true, and neither can
 * be changed afterwards. The string constructor converts a type name through DataTypesConverter
 * and rejects unsupported types.
 */
using System;

namespace Aras.Server.Core;

internal class XPropertyColumn
{
    // Represents the column's identifier.
    internal string Id;

    internal string Name { get; set; }

    internal InnovatorXPropertyDataType XPropertyDataType { get; }

    internal int? StoredLength { get; set; }

    internal int? Precision { get; set; }

    internal int? Scale { get; set; }

    internal bool Nullable { get; }

    internal bool Sparse { get; }

    internal bool IsRequired { get; set; }

    internal bool IsIndexed { get; set; }

    internal bool ReadOnly { get; set; }

    internal string DefaultValue { get; set; }

    internal PrivatePermissionBehavior PrivatePermissionBehavior { get; set; }

    /// <summary>
    /// The cast between the two enums relies on their shared underlying values, and
    /// ConvertToInnovatorDatatype casts the other way.
    /// </summary>
    internal InnovatorDataType InnovatorDataType => (InnovatorDataType)XPropertyDataType;

    public XPropertyColumn(string columnName, InnovatorXPropertyDataType xPropertyDataType)
    {
        Name = columnName;
        XPropertyDataType = xPropertyDataType;

        Nullable = true;
        Sparse = true;
    }

    public XPropertyColumn(string columnName, string dataType)
        : this(columnName, ConvertToInnovatorDatatype(dataType))
    { }

    private static InnovatorXPropertyDataType ConvertToInnovatorDatatype(string dataType)
    {
        InnovatorDataType innovatorDataType = DataTypesConverter.StringToInnDataTypes(dataType: dataType);
        // Any type in XProperties.UnsupportedDataTypes throws ArgumentException before the cast,
        // so no column is built with such a type.
        if (Array.Exists(array: XProperties.UnsupportedDataTypes, match: (item) => item == innovatorDataType))
        {
            throw new ArgumentException(message: nameof(innovatorDataType));
        }

        return (InnovatorXPropertyDataType)innovatorDataType;
    }
}
