using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Describes a foreign property with the type of the property it finally points to, always
    /// nullable.
    /// </summary>
    internal class PropertyForeignDefinitionProvider : PropertyInfoDefinitionProvider
    {
        /// <summary>
        /// Fills the type table once per process, before the first instance is used.
        /// </summary>
        static PropertyForeignDefinitionProvider()
        {
            Init();
        }

        internal PropertyForeignDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        /// <summary>
        /// Maps a definition's CLR type, nullable or not, back to its data type.
        /// </summary>
        private static Dictionary<Type, InnovatorDataType> _dicTypeToEnum;

        private static void Init()
        {
            _dicTypeToEnum = new Dictionary<Type, InnovatorDataType>()
            {
                { typeof(bool?), InnovatorDataType.Bool },
                { typeof(bool), InnovatorDataType.Bool },

                { typeof(DateTime?), InnovatorDataType.Date },
                { typeof(DateTime), InnovatorDataType.Date },

                { typeof(decimal?), InnovatorDataType.Decimal },
                { typeof(decimal), InnovatorDataType.Decimal },

                { typeof(double?), InnovatorDataType.Float },
                { typeof(double), InnovatorDataType.Float },

                { typeof(int?), InnovatorDataType.Int },
                { typeof(int), InnovatorDataType.Int },

                { typeof(ItemObject), InnovatorDataType.Item },

                { typeof(MultilingualString?), InnovatorDataType.MultilingualString },
                { typeof(MultilingualString), InnovatorDataType.MultilingualString },

                { typeof(MultiValueList<string>?), InnovatorDataType.MultiValueList },
                { typeof(MultiValueList<XElement>?), InnovatorDataType.MultiValueList },

                { typeof(MultiValueList<string>), InnovatorDataType.MultiValueList },
                { typeof(MultiValueList<XElement>), InnovatorDataType.MultiValueList },

                { typeof(Color?), InnovatorDataType.Color },
                { typeof(Color), InnovatorDataType.Color },

                { typeof(string), InnovatorDataType.String }
            };
        }

        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            // Builds the target's own definition first; its CLR type decides the foreign type. A
            // chain of foreign links is followed to the end before this lookup.
            IPropertyDefinition dataSourcePropDefinition = PropertyInfoExtensions
                .GetDefinitionProviderInstance(this.PropertyInfo.GetRealPropertyInfo(cacheProperties))
                .GetPropertyDefinition(cacheProperties, options);
            var propertyType = GetInnovatorDataTypeByPropertyDefinition(dataSourcePropDefinition);
            IPropertyDefinition propDefinition = null;
            string propName = GetPropertyNameForItemObject();

            // A foreign value may be missing even when the target is required, so every case is
            // nullable. Unmatched types return null.
            switch (propertyType)
            {
                case InnovatorDataType.Bool:
                    propDefinition = new PropertyDefinition<bool?>(propName, true);
                    break;

                case InnovatorDataType.Color:
                    propDefinition = new PropertyDefinition<Color?>(propName, true);
                    break;

                case InnovatorDataType.Date:
                    propDefinition = new PropertyDefinition<DateTime?>(propName, true);
                    break;

                case InnovatorDataType.Int:
                    propDefinition = new PropertyDefinition<int?>(propName, true);
                    break;

                case InnovatorDataType.Decimal:
                    propDefinition = new PropertyDefinition<decimal?>(propName, true);
                    break;

                case InnovatorDataType.Float:
                    propDefinition = new PropertyDefinition<double?>(propName, true);
                    break;

                case InnovatorDataType.Item:
                    propDefinition = new PropertyDefinition<ItemObject>(propName, true);
                    break;

                case InnovatorDataType.MultilingualString:
                    propDefinition = new PropertyDefinition<MultilingualString?>(propName, true);
                    break;

                case InnovatorDataType.String:
                    propDefinition = new PropertyDefinition<string>(propName, true);
                    break;

                case InnovatorDataType.MultiValueList:
                    // The list element type is copied from the source, string or XElement, so
                    // readers match it.
                    if (dataSourcePropDefinition.PropertyType == typeof(MultiValueList<string>?) ||
                        dataSourcePropDefinition.PropertyType == typeof(MultiValueList<string>))
                    {
                        propDefinition = new PropertyDefinition<MultiValueList<string>?>(propName, true);
                    }
                    else
                    {
                        propDefinition = new PropertyDefinition<MultiValueList<XElement>?>(propName, true);
                    }
                    break;
            }
            return propDefinition;
        }

        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a CLR type not in the table, e.g. the unsigned big int
        /// types.
        /// </summary>
        private static InnovatorDataType GetInnovatorDataTypeByPropertyDefinition(IPropertyDefinition propertyDefinition)
        {
            Type propertyType = propertyDefinition.PropertyType;
            return _dicTypeToEnum[propertyType];
        }
    }
}
