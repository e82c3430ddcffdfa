/*
 * Base definition provider that turns a property's metadata into the IPropertyDefinition used to
 * type its value when item data is read. It handles translation properties as MultilingualString
 * and every other property as string. Typed subclasses override both methods, and
 * PropertyInfoExtensions.GetDefinitionProviderInstance picks the class from the data type.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    internal class PropertyInfoDefinitionProvider
    {
        /// <summary>
        /// Virtual, so a subclass that uses the protected parameterless constructor can supply the
        /// property through an override.
        /// </summary>
        internal virtual PropertyInfo PropertyInfo { get; }

        protected PropertyInfoDefinitionProvider() { }

        internal PropertyInfoDefinitionProvider(PropertyInfo propertyInfo)
        {
            this.PropertyInfo = propertyInfo;
        }

        internal virtual IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            IPropertyDefinition propDefinition;

            // Translation properties are named with GetPropertyNameForItemObject, which subclasses
            // may override, while the string branch always uses Name.
            if (PropertyInfo.IsTranslation)
            {
                string propName = GetPropertyNameForItemObject();

                //there are no cases when MultilingualString propertyInfo is required
                if (PropertyInfo.IsRequired)
                {
                    // In the translation branch only IsRequired decides nullability; IsExtended is
                    // not checked here.
                    propDefinition = new PropertyDefinition<MultilingualString>(propName, false);
                }
                else
                {
                    propDefinition = new PropertyDefinition<MultilingualString?>(propName, true);
                }
            }
            else
            {
                //according to spec/doc in required case Property must be NOT NULL
                //But there are some issues with internal write operations.
                //Take special attention when remove condition PropertyInfo.IsExtended
                bool nullable = !PropertyInfo.IsRequired || PropertyInfo.IsExtended;
                // Nullable unless the property is required and not extended. For example, required
                // false gives nullable; required true and extended true also gives nullable.
                propDefinition = new PropertyDefinition<string>(PropertyInfo.Name, nullable);

            }
            return propDefinition;
        }

        internal virtual string GetPropertyNameForItemObject()
        {
            if (PropertyInfo.IsTranslation)
            {
                // For a translation whose MlPropName is "name", the result is "i18n:name".
                return "i18n:" + PropertyInfo.MlPropName;
            }

            return PropertyInfo.Name;
        }
    }
}
