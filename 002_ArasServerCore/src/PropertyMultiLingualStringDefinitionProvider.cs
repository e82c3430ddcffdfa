/*
 * Picks the property definition for a multilingual string property: a non-nullable
 * MultilingualString or a nullable MultilingualString?, depending on IsRequired and IsExtended.
 * Both use the name from GetPropertyNameForItemObject.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes multilingual string properties as MultilingualString or MultilingualString?;
    /// PropertyMultiLingualStringValueSetter adds one language per result row.
    /// </summary>
    internal class PropertyMultiLingualStringDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyMultiLingualStringDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            // Taken once through the overridable name method, so both branches use the same name.
            string propName = GetPropertyNameForItemObject();

            // Only required, non-extended properties get a non-nullable MultilingualString.
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                return new PropertyDefinition<MultilingualString>(propName, false);
            }
            else
            {
                // Reached when IsRequired is false, and also when IsRequired is true with
                // IsExtended true; the second argument true marks the definition as nullable.
                return new PropertyDefinition<MultilingualString?>(propName, true);
            }
        }

        internal override string GetPropertyNameForItemObject()
        {
            // For a translation entry this is the translation's name.
            return PropertyInfo.Name;
        }
    }
}
