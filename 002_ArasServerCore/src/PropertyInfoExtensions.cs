/*
 * Maps a property's metadata to the helpers that handle it. GetDefinitionProviderInstance,
 * GetValueSetterInstance and GetEventsInstance choose a handler class by data type, with special
 * routing for AllowedXProperty and item properties. GetRealPropertyInfo and GetDataSourceProperty
 * follow foreign properties through the property cache to the property that holds the data, and
 * GetDefinitionProviderInstance, GetDataSourceItemType and DoIncludePropToSelectList build on
 * them. ToXml writes the metadata as an Item element through the AddAttribute overloads, and
 * GetSqlQueryBuilderInstance obtains a query builder through the service locator.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using Aras.Server.Core.MetaDataInfo.PropertyInfo;
using Aras.Server.Core.MetaDataInfo.PropertyInfo.ServiceLocator;
using System;

namespace Aras.Server.Core
{
    internal static class PropertyInfoExtensions
    {
        /// <summary>
        /// Boolean attributes in ToXml are written as these strings, never as "true" or "false".
        /// </summary>
        private const string StrTrue = "1";
        private const string StrFalse = "0";

        /// <summary>
        /// Returns a definition provider chosen by data type, falling back to the string and
        /// translation handling of the base provider.
        /// </summary>
        internal static PropertyInfoDefinitionProvider GetDefinitionProviderInstance(this PropertyInfo propertyInfo)
        {
            InnovatorDataType innovatorDataType = propertyInfo.DataType;

            // The AllowedXProperty check comes before the data type checks, so such a property is
            // typed by its XPropertyDefinitionInfo and its own DataType is ignored; the inner
            // provider is wrapped in AllowedXPropertyDefinitionProvider.
            if (propertyInfo is AllowedXProperty aXProperty)
            {
                return new AllowedXPropertyDefinitionProvider(GetDefinitionProviderInstance(aXProperty.XPropertyDefinitionInfo));
            }
            else if (innovatorDataType == InnovatorDataType.date_)
            {
                return new PropertyDateDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.decimal_)
            {
                return new PropertyDecimalDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.float_)
            {
                return new PropertyFloatDefinitionInfo(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.integer_)
            {
                return new PropertyIntegerDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.boolean_)
            {
                return new PropertyBooleanDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.foreign_)
            {
                return new PropertyForeignDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.item_)
            {
                return new PropertyItemDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.ml_string_)
            {
                return new PropertyMultiLingualStringDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.mv_list_)
            {
                return new PropertyMultiValueListDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.ubigint_)
            {
                // ubigint_ and global_version_ share the same provider class.
                return new PropertyUnsignedBigIntDefinitionProvider(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.global_version_)
            {
                return new PropertyUnsignedBigIntDefinitionProvider(propertyInfo);
            }
            else
            {
                // String-like and any unlisted data types, including translations, land here.
                return new PropertyInfoDefinitionProvider(propertyInfo);
            }
        }

        /// <summary>
        /// Mirrors GetDefinitionProviderInstance branch for branch, but the date and foreign
        /// setters also receive the session i18n context.
        /// </summary>
        internal static PropertyInfoValueSetter GetValueSetterInstance(this PropertyInfo propertyInfo, ISessionI18nContext sessionI18NContext)
        {
            InnovatorDataType innovatorDataType = propertyInfo.DataType;

            // As with the definition provider, an AllowedXProperty is served by a setter for its
            // definition, wrapped in AllowedXPropertyValueSetter.
            if (propertyInfo is AllowedXProperty aXProperty)
            {
                return new AllowedXPropertyValueSetter(GetValueSetterInstance(aXProperty.XPropertyDefinitionInfo, sessionI18NContext));
            }
            else if (innovatorDataType == InnovatorDataType.date_)
            {
                return new PropertyDateValueSetter(propertyInfo, sessionI18NContext);
            }
            else if (innovatorDataType == InnovatorDataType.decimal_)
            {
                return new PropertyDecimalValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.float_)
            {
                return new PropertyFloatValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.integer_)
            {
                return new PropertyIntegerValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.boolean_)
            {
                return new PropertyBooleanValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.foreign_)
            {
                return new PropertyForeignValueSetter(propertyInfo, sessionI18NContext);
            }
            else if (innovatorDataType == InnovatorDataType.item_)
            {
                // Item properties build their own setter, so a property with item_ data type must
                // be an ItemPropertyInfo or the cast throws InvalidCastException.
                return ((ItemPropertyInfo)propertyInfo).GetPropertyItemValueSetterInstance();
            }
            else if (innovatorDataType == InnovatorDataType.ml_string_)
            {
                return new PropertyMultiLingualStringValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.mv_list_)
            {
                return new PropertyMultiValueListValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.ubigint_)
            {
                return new PropertyUnsignedBigIntValueSetter(propertyInfo);
            }
            else if (innovatorDataType == InnovatorDataType.global_version_)
            {
                return new PropertyUnsignedBigIntValueSetter(propertyInfo);
            }
            else
            {
                return new PropertyInfoValueSetter(propertyInfo);
            }
        }

        /// <summary>
        /// Unlike the other factories, this one does not route AllowedXProperty separately; it
        /// switches on DataType alone.
        /// </summary>
        internal static PropertyInfoEvents GetEventsInstance(this PropertyInfo propertyInfo)
        {
            InnovatorDataType innovatorDataType = propertyInfo.DataType;

            switch (innovatorDataType)
            {
                case InnovatorDataType.foreign_:
                    return new ForeignPropertyInfoEvents();
                case InnovatorDataType.item_:
                    // The same cast rule holds: an item_ property must be an ItemPropertyInfo
                    // instance.
                    return ((ItemPropertyInfo)propertyInfo).GetEventsInstance();
                case InnovatorDataType.ml_string_:
                    return new MultiLingualStringPropertyInfoEvents();
                case InnovatorDataType.global_version_:
                    return new GlobalVersionPropertyInfoEvents();
                default:
                    // Only the default events object receives the property; the foreign,
                    // multilingual and global version events are created without it.
                    return new PropertyInfoEvents(propertyInfo);
            }
        }

        /// <summary>
        /// Returns the property unchanged unless it is foreign; a foreign property is followed to
        /// the property it points at, repeatedly while the target is itself foreign.
        /// </summary>
        internal static PropertyInfo GetRealPropertyInfo(this PropertyInfo propertyInfo, ICacheProperties cacheProperties)
        {
            if (propertyInfo.DataType == InnovatorDataType.foreign_)
            {
                // First step: the property named by this property's DataSource, looked up under
                // this property's SourceId.
                PropertyInfo dataSourceProperty = GetDataSourceProperty(propertyInfo, cacheProperties);
                // Second step: the property with id ForeignProperty, looked up under the
                // DataSource of that data source property.
                PropertyInfo foreignProperty = cacheProperties.GetPropertyInfoById(dataSourceProperty.DataSource, propertyInfo.ForeignProperty);

                // The body returns on its first pass, so this loop acts as an if: a foreign target
                // is resolved again by recursion until a non-foreign property is reached.
                while (foreignProperty.DataType == InnovatorDataType.foreign_)
                {
                    return foreignProperty.GetRealPropertyInfo(cacheProperties);
                }
                return foreignProperty;
            }
            return propertyInfo;
        }

        /// <summary>
        /// Looks up the property whose id is this property's DataSource, under this property's own
        /// SourceId.
        /// </summary>
        internal static PropertyInfo GetDataSourceProperty(this PropertyInfo propertyInfo, ICacheProperties cacheProperties)
        {
            return cacheProperties.GetPropertyInfoById(propertyInfo.SourceId, propertyInfo.DataSource);
        }

        [Obsolete("Obsolete starting from 12.0. Consider to use 'Aras.Server.Core.ObjectModel.Serialization' instead.")]
        internal static XmlElement ToXml(this PropertyInfo propertyInfo, XmlDocument doc)
        {
            XmlElement elem = doc.CreateElement("Item");
            AddAttribute(elem, "data_type", DataTypesConverter.InnDataTypesToString(propertyInfo.DataType));
            AddAttribute(elem, "default_value", propertyInfo.DefaultValue);
            AddAttribute(elem, "name", propertyInfo.Name);
            AddAttribute(elem, "source_id", propertyInfo.SourceId);
            AddAttribute(elem, "xpath", propertyInfo.Xpath);
            if (propertyInfo.IsTranslation)
            {
                AddAttribute(elem, "type", propertyInfo.Type);
                AddAttribute(elem, "lang_id", propertyInfo.LangId);
                AddAttribute(elem, "lang_name", propertyInfo.LangName);
                AddAttribute(elem, "lang_code", propertyInfo.LangCode);
                AddAttribute(elem, "lang_suffix", propertyInfo.LangSuffix);
                AddAttribute(elem, "lang_collation", propertyInfo.LangCollation);
                AddAttribute(elem, "lang_is_default", propertyInfo.LangIsDefault);
                AddAttribute(elem, "is_translation", propertyInfo.IsTranslation);
                AddAttribute(elem, "ml_prop_name", propertyInfo.MlPropName);
            }
            else
            {
                // SetAttribute replaces an existing attribute, so data_type, xpath and keyed_name,
                // which are written twice, each appear once with the same value.
                AddAttribute(elem, "column_width", propertyInfo.ColumnWidth);
                AddAttribute(elem, "category_by", propertyInfo.CategoryBy);
                AddAttribute(elem, "generation", propertyInfo.Generation);
                AddAttribute(elem, "keyed_name_order", propertyInfo.KeyedNameOrder);
                AddAttribute(elem, "max_range", propertyInfo.MaxRange);
                AddAttribute(elem, "min_range", propertyInfo.MinRange);
                AddAttribute(elem, "scale", propertyInfo.Scale);
                AddAttribute(elem, "sort_order", propertyInfo.SortOrder);
                AddAttribute(elem, "stored_length", propertyInfo.StoredLength);
                AddAttribute(elem, "item_behavior", propertyInfo.ItemBehavior);
                AddAttribute(elem, "keyed_name", propertyInfo.KeyedName);
                AddAttribute(elem, "state", propertyInfo.State);
                AddAttribute(elem, "label", propertyInfo.Label);
                AddAttribute(elem, "locked_by_id", propertyInfo.LockedById);
                AddAttribute(elem, "major_rev", propertyInfo.MajorRev);
                AddAttribute(elem, "managed_by_id", propertyInfo.ManagedById);
                AddAttribute(elem, "behavior", propertyInfo.Behavior);
                AddAttribute(elem, "class_path", propertyInfo.ClassPath);
                AddAttribute(elem, "column_alignment", propertyInfo.ColumnAlignment);
                AddAttribute(elem, "config_id", propertyInfo.ConfigId);
                AddAttribute(elem, "created_by_id", propertyInfo.CreatedById);
                AddAttribute(elem, "css", propertyInfo.Css);
                AddAttribute(elem, "current_state", propertyInfo.CurrentState);
                AddAttribute(elem, "data_source", propertyInfo.DataSource);
                AddAttribute(elem, "data_type", DataTypesConverter.InnDataTypesToString(propertyInfo.DataType));
                AddAttribute(elem, "default_search", propertyInfo.DefaultSearch);
                AddAttribute(elem, "foreign_property", propertyInfo.ForeignProperty);
                AddAttribute(elem, "help_text", propertyInfo.HelpText);
                AddAttribute(elem, "help_tooltip", propertyInfo.HelpTooltip);
                AddAttribute(elem, "id", propertyInfo.Id);
                AddAttribute(elem, "keyed_name", propertyInfo.KeyedName);
                AddAttribute(elem, "minor_rev", propertyInfo.MinorRev);
                AddAttribute(elem, "modified_by_id", propertyInfo.ModifiedById);
                AddAttribute(elem, "xpath", propertyInfo.Xpath);
                AddAttribute(elem, "order_by", propertyInfo.OrderBy);
                AddAttribute(elem, "owned_by_id", propertyInfo.OwnedById);
                AddAttribute(elem, "pattern", propertyInfo.Pattern);
                AddAttribute(elem, "permission_id", propertyInfo.PermissionId);
                AddAttribute(elem, "prec", propertyInfo.Prec);
                AddAttribute(elem, "related_id", propertyInfo.RelatedId);
                AddAttribute(elem, "team_id", propertyInfo.TeamId);
                AddAttribute(elem, "is_current", propertyInfo.IsCurrent);
                AddAttribute(elem, "is_hidden", propertyInfo.IsHidden);
                AddAttribute(elem, "is_hidden2", propertyInfo.IsHidden2);
                AddAttribute(elem, "is_indexed", propertyInfo.IsIndexed);
                AddAttribute(elem, "is_keyed", propertyInfo.IsKeyed);
                AddAttribute(elem, "is_multi_valued", propertyInfo.IsMultiValued);
                AddAttribute(elem, "is_released", propertyInfo.IsReleased);
                AddAttribute(elem, "is_required", propertyInfo.IsRequired);
                AddAttribute(elem, "not_lockable", propertyInfo.NotLockable);
                AddAttribute(elem, "range_inclusive", propertyInfo.RangeInclusive);
                AddAttribute(elem, "readonly", propertyInfo.Readonly);
            }
            return elem;
        }
        /// <summary>
        /// Finds the item type that supplies a property's values, or null when there is none.
        /// </summary>
        internal static ItemTypeInfo GetDataSourceItemType(this PropertyInfo propertyInfo, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
        {
            InnovatorDataType innovatorDataType = propertyInfo.DataType;

            // An AllowedXProperty is answered by its definition, whatever its own data type.
            if (propertyInfo is AllowedXProperty aXProperty)
            {
                return GetDataSourceItemType(aXProperty.XPropertyDefinitionInfo, cacheItemType, cacheProperties);
            }
            if (innovatorDataType == InnovatorDataType.foreign_)
            {
                // A foreign property uses the item type of its resolved real property, so chains
                // of foreign properties end at a non-foreign property.
                return GetDataSourceItemType(propertyInfo.GetRealPropertyInfo(cacheProperties), cacheItemType, cacheProperties);
            }
            else if (innovatorDataType == InnovatorDataType.item_)
            {
                // An item property with no DataSource yields null instead of a lookup; otherwise
                // DataSource is used as an item type id.
                if (propertyInfo.DataSource == null) return null;
                return cacheItemType.GetItemType(CriteriaType.Id, propertyInfo.DataSource);
            }
            else if (innovatorDataType == InnovatorDataType.mv_list_)
            {
                // Multi-value lists always resolve to the item type named "Value", whatever
                // DataSource holds.
                return cacheItemType.GetItemType(CriteriaType.Name, "Value");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true unless standard properties are excluded and the resolved property is a
        /// system property of item type whose name is not "id".
        /// </summary>
        internal static bool DoIncludePropToSelectList(this PropertyInfo propertyInfo, bool excludeStdProps, ICacheProperties cacheProperties)
        {
            if (excludeStdProps)
            {
                // Checked on the resolved property, so a foreign property follows its source. For
                // example, a system item property named "created_by_id" is left out, while a
                // system item property named exactly "id" (ordinal, case-sensitive) is kept.
                PropertyInfo realPropInfo = propertyInfo.GetRealPropertyInfo(cacheProperties);

                //std props of Item type are not suppose to be visible as part of select list (1292)-BUT it needs to be updateable.
                //we need to pass "id" of Item type so that new Item is linked in database.
                return ((!realPropInfo.IsSystem || realPropInfo.DataType != InnovatorDataType.item_) || string.Equals(realPropInfo.Name, "id", StringComparison.Ordinal)) ? true : false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Two steps: the locator's provider picks a factory for this property, and that factory
        /// builds the query builder for the same property.
        /// </summary>
        internal static PropertyInfoSqlQueryBuilder GetSqlQueryBuilderInstance(this PropertyInfo propertyInfo)
        {
            return PropertyInfoServiceLocator.PropertyInfoSqlQueryBuilderFactoryProvider
                .GetPropertyInfoSqlQueryBuilderFactory(propertyInfo).GetSqlQueryBuilder(propertyInfo);
        }

        /// <summary>
        /// A null int is skipped; a value such as 2 is written as "2" using the invariant culture,
        /// so the result does not depend on the server locale.
        /// </summary>
        private static void AddAttribute(XmlElement elem, string name, System.Nullable<int> val)
        {
            if (val.HasValue) elem.SetAttribute(name, val.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Always writes the attribute, so a false flag shows up as "0" and is not left out.
        /// </summary>
        private static void AddAttribute(XmlElement elem, string name, bool field)
        {
            if (field) elem.SetAttribute(name, StrTrue);
            else elem.SetAttribute(name, StrFalse);
        }

        /// <summary>
        /// Null strings are skipped, but an empty string is still written as an attribute.
        /// </summary>
        private static void AddAttribute(XmlElement elem, string name, string val)
        {
            if (val != null) elem.SetAttribute(name, val);
        }
    }
}
