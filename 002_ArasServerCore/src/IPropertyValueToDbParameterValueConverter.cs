/*
 * Converts a string property value to an untyped database parameter value.
 */
namespace Aras.Server.Core
{
    internal interface IPropertyValueToDbParameterValueConverter
    {
        object Convert(string value);
    }
}
