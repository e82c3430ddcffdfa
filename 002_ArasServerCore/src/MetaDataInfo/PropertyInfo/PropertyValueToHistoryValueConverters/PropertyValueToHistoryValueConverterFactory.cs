/*
 * Chooses a history-value converter by data type: ubigint_ and global_version_ go to the unsigned
 * big-integer converter, and every other type gets the default converter. Each call returns a new
 * instance.
 */
namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.PropertyValueToHistoryValueConverters;

internal class PropertyValueToHistoryValueConverterFactory :
    IPropertyValueToHistoryValueConverterFactory
{
    public IPropertyValueToHistoryValueConverter Create(InnovatorDataType dataType)
    {
        if (dataType == InnovatorDataType.ubigint_ ||
            dataType == InnovatorDataType.global_version_)
        {
            return new UnsignedBigIntPropertyValueToHistoryValueConverter();
        }
        else
        {
            return new DefaultPropertyValueToHistoryValueConverter();
        }
    }
}
