/*
 * Gives typed converters a non-generic Convert that forwards to the typed one and returns its
 * result as object.
 */
using System;

namespace Aras.Server.Core
{
    internal abstract class PropertyValueToDbParameterValueConverter<T> : IPropertyValueToDbParameterValueConverter, IPropertyValueToDbParameterValueConverter<T>
    {
        public abstract T Convert(string value);

        object IPropertyValueToDbParameterValueConverter.Convert(string value)
        {
            return Convert(value);
        }
    }
}
