/*
 * Formats an unsigned big-integer value for history: null and DBNull give an empty string, and
 * anything else is converted as a byte array.
 */
#nullable enable
using System;

namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.PropertyValueToHistoryValueConverters;

internal class UnsignedBigIntPropertyValueToHistoryValueConverter :
    IPropertyValueToHistoryValueConverter
{
    public string Convert(object? value)
    {
        if (value == null || System.Convert.IsDBNull(value))
        {
            return string.Empty;
        }

        // A non-null value of any other type makes this cast throw InvalidCastException.
        return UBigIntConverter.ToNumericString((byte[])value);
    }
}
