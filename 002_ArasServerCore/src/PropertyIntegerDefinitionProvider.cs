using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes integer properties as int or int?.
    /// </summary>
    internal class PropertyIntegerDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyIntegerDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            IPropertyDefinition propDefinition;
            string propName = GetPropertyNameForItemObject();

            //there are no cases when required integer value is null because required properties are changed
            //to string type by default sql configuration. But when it happens we have this logic
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                propDefinition = new PropertyDefinition<int>(propName, false);
            }
            else
            {
                propDefinition = new PropertyDefinition<int?>(propName, true);
            }
            return propDefinition;
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
