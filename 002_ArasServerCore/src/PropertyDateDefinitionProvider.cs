/*
 * Chooses how a date property's values are typed when item data is read: DateTime when the value
 * must be present, DateTime? otherwise.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
 
namespace Aras.Server.Core
{
    internal class PropertyDateDefinitionProvider : PropertyInfoDefinitionProvider
    {
        internal PropertyDateDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }
        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            string propName = GetPropertyNameForItemObject();

            // Only a required property that is not extended gets a non-nullable DateTime; being
            // extended alone makes it DateTime?. For example, required and extended gives
            // DateTime?.
            if (PropertyInfo.IsRequired && !PropertyInfo.IsExtended)
            {
                return new PropertyDefinition<DateTime>(propName, false);
            }
            else
            {
                return new PropertyDefinition<DateTime?>(propName, true);
            }
        }

        /// <summary>
        /// Uses the plain Name, never the "i18n:" form that the base class gives translations.
        /// </summary>
        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }
    }
}
