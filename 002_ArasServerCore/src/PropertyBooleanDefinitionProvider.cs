using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes boolean properties as bool or bool?.
    /// </summary>
    internal class PropertyBooleanDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyBooleanDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            string propName = GetPropertyNameForItemObject();

            //there is no specific case when required boolean value is null because required properties are changed
            //to string type by default sql configuration. But when it happens we have this logic
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                return new PropertyDefinition<bool>(propName, false);
            }
            else
            {
                return new PropertyDefinition<bool?>(propName, true);
            }
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
