/*
 * Names one value that a command binds, with its data type and value. Table-valued parameters
 * (type structured_) must also carry a database type name, so each constructor accepts only the
 * data types that fit its own shape.
 */
using System;

namespace Aras.Server.Core
{
    internal sealed class InnovatorDBCommandParameter
    {
        internal string Name;
        internal InnovatorDataType DataType;
        internal string SqlTypeName;
        internal object Value;

        internal InnovatorDBCommandParameter(string name, InnovatorDataType dataType)
        {
            Name = name;
            DataType = dataType;
        }

        internal InnovatorDBCommandParameter(string name, InnovatorDataType dataType, object value)
            : this(name, dataType)
        {
            // Structured parameters must use the overload that takes a database type name.
            if (dataType == InnovatorDataType.structured_)
            {
                throw new ArgumentOutOfRangeException("dataType");
            }

            Value = value;
        }

        internal InnovatorDBCommandParameter(string name, InnovatorDataType dataType, string sqlTypeName, object value)
            : this(name, dataType)
        {
            // This overload is only for structured parameters; any other type throws.
            if (dataType != InnovatorDataType.structured_)
            {
                throw new ArgumentOutOfRangeException("dataType");
            }
            SqlTypeName = sqlTypeName;
            Value = value;
        }
    }
}
