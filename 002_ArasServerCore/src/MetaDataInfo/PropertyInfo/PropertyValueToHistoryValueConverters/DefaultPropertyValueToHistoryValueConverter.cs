/*
 * Turns a property value into its history string. DBNull is treated as null, and a null or empty
 * conversion result always comes back as string.Empty.
 */
using System;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.PropertyValueToHistoryValueConverters;

internal class DefaultPropertyValueToHistoryValueConverter : 
    IPropertyValueToHistoryValueConverter
{
    public string Convert(object value)
    {
        string result = Conversions.ToString(System.Convert.IsDBNull(value) ? null : value);

        if (string.IsNullOrEmpty(result))
        {
            result = string.Empty;
        }

        return result;
    }
}
