/*
 * Returns a converter from property values to history values for the given InnovatorDataType.
 */
namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.PropertyValueToHistoryValueConverters
{
    internal interface IPropertyValueToHistoryValueConverterFactory
    {
        IPropertyValueToHistoryValueConverter Create(InnovatorDataType dataType);
    }
}
