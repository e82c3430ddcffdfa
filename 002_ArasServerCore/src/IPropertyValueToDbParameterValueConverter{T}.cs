/*
 * Converts a string property value to a typed parameter value T.
 */
namespace Aras.Server.Core
{
    internal interface IPropertyValueToDbParameterValueConverter<T>
    {
        T Convert(string value);
    }
}
