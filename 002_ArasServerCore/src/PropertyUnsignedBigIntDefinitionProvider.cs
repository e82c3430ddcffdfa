/*
 * Gives unsigned big int properties a ulong value in the item object model, keyed by the plain
 * property name, with nullability chosen from the property's required and extended flags.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes unsigned big int and global version properties as ulong or ulong?.
    /// </summary>
    internal class PropertyUnsignedBigIntDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyUnsignedBigIntDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            string propName = GetPropertyNameForItemObject();

            // Only required, non-extended properties get a non-nullable ulong.
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                return new PropertyDefinition<ulong>(propName, false);
            }
            else
            {
                // Optional or extended properties get ulong?, so a property with no stored value
                // reads as null instead of zero.
                return new PropertyDefinition<ulong?>(propName, true);
            }
        }

        internal override string GetPropertyNameForItemObject()
        {
            // The definition key is the bare property name, with nothing added to it.
            return PropertyInfo.Name;
        }
    }
}
