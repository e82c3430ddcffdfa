/*
 * Describes one column for building a table: its name and data type, plus optional length,
 * precision and scale (null means not set), default value, nullability, sparse flag and collation.
 */
using System;

namespace Aras.Server.Core
{
    /// <summary>
    /// Database column.  Used to create a table.
    /// </summary>
    internal class InnovatorDBColumn
    {
        internal String Name;
        internal InnovatorDataType DataType;
        internal Nullable<Int32> StoredLength;
        internal Nullable<Int32> Precision;
        internal Nullable<Int32> Scale;
        internal String DefaultValue;
        internal Boolean Nullable;
        internal Boolean Sparse;
        internal String Collation;

        internal InnovatorDBColumn(String columnName, InnovatorDataType columnType)
        {
            Name = columnName;
            DataType = columnType;
        }
    }
}
