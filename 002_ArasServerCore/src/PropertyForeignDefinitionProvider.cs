/*
 * Types the values of a foreign property by following it to the property it ultimately points at.
 * That property's own definition provider builds a definition, and the CLR type of that definition
 * is mapped to an InnovatorDataType through a static table. The switch then builds a definition
 * under this property's name with the nullable form of the matching type. The static constructor
 * fills the table before any instance is used.
 */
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
    internal class PropertyForeignDefinitionProvider : PropertyInfoDefinitionProvider
    {
        /// <summary>
        /// Runs once before the first use of the type, so the table is filled before any
        /// GetPropertyDefinition call.
        /// </summary>
        static PropertyForeignDefinitionProvider()
        {
            Init();
        }

        internal PropertyForeignDefinitionProvider(PropertyInfo propertyInfo) : base(propertyInfo) { }

        /// <summary>
        /// Maps both the plain and nullable CLR types that other providers emit to one data type,
        /// so a required source (for example DateTime) and an optional one (DateTime?) resolve the
        /// same way.
        /// </summary>
        private static Dictionary<Type, InnovatorDataType> _dicTypeToEnum;

        private static void Init()
        {
            _dicTypeToEnum = new Dictionary<Type, InnovatorDataType>()
            {
                { typeof(bool?), InnovatorDataType.boolean_ },
                { typeof(bool), InnovatorDataType.boolean_ },

                { typeof(DateTime?), InnovatorDataType.date_ },
                { typeof(DateTime), InnovatorDataType.date_ },

                { typeof(decimal?), InnovatorDataType.decimal_ },
                { typeof(decimal), InnovatorDataType.decimal_ },

                { typeof(double?), InnovatorDataType.float_ },
                { typeof(double), InnovatorDataType.float_ },

                { typeof(int?), InnovatorDataType.integer_ },
                { typeof(int), InnovatorDataType.integer_ },

                { typeof(ItemObject), InnovatorDataType.item_ },

                { typeof(MultilingualString?), InnovatorDataType.ml_string_ },
                { typeof(MultilingualString), InnovatorDataType.ml_string_ },

                { typeof(MultiValueList<string>?), InnovatorDataType.mv_list_ },
                { typeof(MultiValueList<XElement>?), InnovatorDataType.mv_list_ },

                { typeof(MultiValueList<string>), InnovatorDataType.mv_list_ },
                { typeof(MultiValueList<XElement>), InnovatorDataType.mv_list_ },

                { typeof(Color?), InnovatorDataType.color_ },
                { typeof(Color), InnovatorDataType.color_ },

                { typeof(string), InnovatorDataType.string_ }
            };
        }

        /// <summary>
        /// Every branch builds a nullable definition, whatever the source requires. For example, a
        /// required date source yields PropertyDefinition&lt;DateTime&gt; there, the table maps it
        /// to date_, and this property gets PropertyDefinition&lt;DateTime?&gt;.
        /// </summary>
        internal override IPropertyDefinition GetPropertyDefinition(ICacheProperties cacheProperties, DataSetReaderOptions options)
        {
            // Resolves any chain of foreign properties to the final real property, then asks that
            // property's own provider for its definition, so typing matches the source.
            IPropertyDefinition dataSourcePropDefinition = PropertyInfoExtensions
                .GetDefinitionProviderInstance(this.PropertyInfo.GetRealPropertyInfo(cacheProperties))
                .GetPropertyDefinition(cacheProperties, options);
            var propertyType = GetInnovatorDataTypeByPropertyDefinition(dataSourcePropDefinition);
            IPropertyDefinition propDefinition = null;
            string propName = GetPropertyNameForItemObject();

            // Each data type in the table has a case here, so a type the lookup accepts always
            // produces a definition.
            switch (propertyType)
            {
                case InnovatorDataType.boolean_:
                    propDefinition = new PropertyDefinition<bool?>(propName, true);
                    break;

                case InnovatorDataType.color_:
                    propDefinition = new PropertyDefinition<Color?>(propName, true);
                    break;

                case InnovatorDataType.date_:
                    propDefinition = new PropertyDefinition<DateTime?>(propName, true);
                    break;

                case InnovatorDataType.integer_:
                    propDefinition = new PropertyDefinition<int?>(propName, true);
                    break;

                case InnovatorDataType.decimal_:
                    propDefinition = new PropertyDefinition<decimal?>(propName, true);
                    break;

                case InnovatorDataType.float_:
                    propDefinition = new PropertyDefinition<double?>(propName, true);
                    break;

                case InnovatorDataType.item_:
                    propDefinition = new PropertyDefinition<ItemObject>(propName, true);
                    break;

                case InnovatorDataType.ml_string_:
                    propDefinition = new PropertyDefinition<MultilingualString?>(propName, true);
                    break;

                case InnovatorDataType.string_:
                    propDefinition = new PropertyDefinition<string>(propName, true);
                    break;

                case InnovatorDataType.mv_list_:
                    // mv_list_ covers two element types, so the source's CLR type decides whether
                    // the list holds strings or XElements.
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

        /// <summary>
        /// Uses the foreign property's own name, not the source property's name.
        /// </summary>
        internal override string GetPropertyNameForItemObject()
        {
            return PropertyInfo.Name;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for a CLR type that is not in the table.
        /// </summary>
        private static InnovatorDataType GetInnovatorDataTypeByPropertyDefinition(IPropertyDefinition propertyDefinition)
        {
            Type propertyType = propertyDefinition.PropertyType;
            return _dicTypeToEnum[propertyType];
        }
    }
}
