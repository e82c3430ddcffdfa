/*
 * Converts a property value object to its string form for history.
 */
namespace Aras.Server.Core
{
    internal interface IPropertyValueToHistoryValueConverter
    {
        string Convert(object value);
    }
}
