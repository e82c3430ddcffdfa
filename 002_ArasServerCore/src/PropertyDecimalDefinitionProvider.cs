using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes decimal properties as decimal or decimal?.
    /// </summary>
    internal class PropertyDecimalDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyDecimalDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            string propName = GetPropertyNameForItemObject();

            //there is no specific case when required decimal value is null because required properties are changed
            //to string type by default sql configuration. But when it happens we have this logic
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                return new PropertyDefinition<decimal>(propName, false);
            }
            else
            {
                return new PropertyDefinition<decimal?>(propName, true);
            }
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
