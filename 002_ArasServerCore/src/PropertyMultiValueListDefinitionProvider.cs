/*
 * Gives a multi value list property its value type in the item object model. Stored values are
 * read as strings, but when the reader options ask for a sub-select list or expansion they are
 * read as XElement list items. Whether the value is nullable follows the property's required and
 * extended flags, and the definition is keyed by the plain property name.
 */
using System.Xml.Linq;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes multi value list properties. With a sub-select list or expansion the values are
    /// list items (XElement), otherwise the plain stored values (string); this is the same choice
    /// PropertyMultiValueListValueSetter makes.
    /// </summary>
    internal class PropertyMultiValueListDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyMultiValueListDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            string propName = GetPropertyNameForItemObject();
            // Only a required, non-extended property is non-nullable; a required but extended
            // property is still nullable.
            bool nullable = !PropertyInfo.IsRequired || PropertyInfo.IsExtended;

            // Either flag on its own is enough to switch the values to XElement.
            if (options.HasFlag(DataSetReaderOptions.SelectSubList) || options.HasFlag(DataSetReaderOptions.DoExpand))
            {
                return nullable
                    ? new PropertyDefinition<MultiValueList<XElement>?>(propName, true)
                    : new PropertyDefinition<MultiValueList<XElement>>(propName, false);
            }

            return nullable
                ? new PropertyDefinition<MultiValueList<string>?>(propName, true)
                : new PropertyDefinition<MultiValueList<string>>(propName, false);
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
