/*
 * Wraps another definition provider and forwards both PropertyInfo and GetPropertyDefinition to it
 * unchanged. It adds no behaviour beyond being a distinct provider type for allowed x-properties.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    internal class AllowedXPropertyDefinitionProvider : PropertyInfoDefinitionProvider
    {
        /// <summary>
        /// The wrapped provider that every call is delegated to.
        /// </summary>
        private readonly PropertyInfoDefinitionProvider _propertyInfoDefinitionProvider;

        internal override PropertyInfo PropertyInfo => _propertyInfoDefinitionProvider.PropertyInfo;

        internal AllowedXPropertyDefinitionProvider(PropertyInfoDefinitionProvider propertyInfoDefinitionProvider)
        {
            _propertyInfoDefinitionProvider = propertyInfoDefinitionProvider;
        }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            return _propertyInfoDefinitionProvider.GetPropertyDefinition(cacheProperties, options);
        }
    }
}
