using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes item properties as an ItemObject, the form PropertyItemValueSetter fills with the
    /// referenced id, type and keyed name.
    /// </summary>
    internal class PropertyItemDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyItemDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            // Only required, non-extended properties refuse a null reference.
            bool nullable = !PropertyInfo.IsRequired || PropertyInfo.IsExtended;
            return new PropertyDefinition<ItemObject>(GetPropertyNameForItemObject(), nullable);
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
