/*
 * Builds PropertyInfo objects from three sources: a database row looked up by id, a data-set row
 * already read, or a Property item XML merged over an older PropertyInfo. The id overload gets SQL
 * from SqlToGetFromDb, binds parameters, runs the query and passes the result to the row overload.
 * That overload fills a PropertyInfoDescriptor and picks a subclass by data type. isExtended
 * switches the whole path between the PROPERTY and xPropertyDefinition tables, changing both the
 * columns selected and the descriptor fields filled. The *Exists flags let the query run when
 * optional columns are absent by selecting constants under the same aliases.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

using CacheProperties = Aras.Server.Core.ICacheProperties;

namespace Aras.Server.Core
{
    internal static class PropertyInfoCreator
    {
        /// <summary>
        /// The optional flags default to true, meaning the optional columns are assumed to exist
        /// unless the caller says otherwise.
        /// </summary>
        internal static PropertyInfo Create(
            IInnovatorDatabase connection, 
            string propertyId, 
            bool isExtended, 
            ISessionI18nContext sessionI18NContext, 
            bool isFederatedPropertyExists = true, 
            bool isDiscoverablePropertyExists = true, 
            bool itemBehaviorXPropertyExists = true,
            bool isSortDirectionPropertyExists = true)
        {
            // The where text names @id, which is bound just below as an item id. SqlToGetFromDb
            // inserts this text into the SQL as it stands.
            string sql = SqlToGetFromDb(connection, "id=@id ", isExtended, sessionI18NContext, isFederatedPropertyExists, isDiscoverablePropertyExists, itemBehaviorXPropertyExists, isSortDirectionPropertyExists);
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@id", InnovatorDataType.item_, propertyId);
            // The extended query's STORAGE_TABLE subquery compares the column schema with @xp.
            // Both parameters here are bound only when isExtended is true, matching the only
            // branch where that subquery is emitted.
            if (isExtended)
            {
                parameters.Add("@xp", InnovatorDataType.string_, "xp");
                parameters.Add("@xPropertyValues", InnovatorDataType.string_, "xPropertyValues");
            }

            // itemBehaviorXPropertyExists is not passed on, because it only changes the SQL, where
            // a missing column becomes the constant 'fixed'.
            return Create(
                connection.ExecuteSelectCommand(sql, parameters), 
                isExtended, 
                isFederatedPropertyExists, 
                isDiscoverablePropertyExists, 
                isSortDirectionPropertyExists);
        }

        /// <summary>
        /// Reads the descriptor from rs by the column names that SqlToGetFromDb aliases, for
        /// example xpath, which the query fills from NAME.
        /// </summary>
        internal static PropertyInfo Create(
            Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs, 
            bool isExtended, 
            bool isFederatedPropertyExists = true, 
            bool isDiscoverablePropertyExists = true,
            bool isSortDirectionPropertyExists = true)
        {
            // For an extended row, fields that only regular properties have are forced to null or
            // false. Only extended rows fill PrivatePermissionBehavior and StorageTable. Flags
            // read through the indexer with a false fallback, and integers pass through
            // GetIntegerValue, so DBNull becomes null. When the is_federated column is absent,
            // IsFederated is derived from the raw data_type text instead. For example, data_type
            // "federated" with isFederatedPropertyExists false gives true.
            PropertyInfoDescriptor descriptor = new PropertyInfoDescriptor
            {
                IsExtended = isExtended,
                
                ConfigId = rs.GetValue<string>("config_id"),
                CreatedById = rs.GetValue<string>("created_by_id"),
                Css = rs.GetValue<string>("css"),
                CurrentState = rs.GetValue<string>("current_state"),
                DataSource = rs.GetValue<string>("data_source"),
                DataType = DataTypesConverter.StringToInnDataTypes(rs.GetValue<string>("data_type")),
                Id = rs.GetValue<string>("id"),
                KeyedName = rs.GetValue<string>("keyed_name"),
                LockedById = rs.GetValue<string>("locked_by_id"),
                MajorRev = rs["major_rev", null]?.ToString(),
                ManagedById = rs.GetValue<string>("managed_by_id"),
                MinorRev = rs["minor_rev", null]?.ToString(),
                ModifiedById = rs.GetValue<string>("modified_by_id"),
                Name = rs.GetValue<string>("name"),
                OwnedById = rs.GetValue<string>("owned_by_id"),
                PermissionId = rs.GetValue<string>("permission_id"),
                Prec = GetIntegerValue(rs["prec"]),
                State = rs.GetValue<string>("state"),
                TeamId = rs.GetValue<string>("team_id"),
                Xpath = rs.GetValue<string>("xpath"),

                IsIndexed = GetBoolValue(rs["is_indexed", false]),
                IsRequired = GetBoolValue(rs["is_required", false]),
                IsCurrent = GetBoolValue(rs["is_current", false]),
                IsReleased = GetBoolValue(rs["is_released", false]),
                ReadOnly = GetBoolValue(rs["readonly", false]),
                TrackHistory = GetBoolValue(rs["track_history", false]),

                ColumnAlignment = rs.GetValue<string>("column_alignment"),
                DefaultValue = rs.GetValue<string>("default_value"),
                Label = rs.GetValue<string>("label"),
                Pattern = rs.GetValue<string>("pattern"),
                ItemBehavior = rs.GetValue<string>("item_behavior"),

                Generation = GetIntegerValue(rs["generation"]),
                Scale = GetIntegerValue(rs["scale"]),
                StoredLength = GetIntegerValue(rs["stored_length"]),
                ColumnWidth = GetIntegerValue(rs["column_width"]),

                Behavior = isExtended ? null : rs.GetValue<string>("behavior"),
                ForeignProperty = isExtended ? null : rs.GetValue<string>("foreign_property"),
                HelpText = isExtended ? null : rs.GetValue<string>("help_text"),
                ClassPath = isExtended ? null : rs.GetValue<string>("class_path"),
                DefaultSearch = isExtended ? null : rs.GetValue<string>("default_search"),
                OrderBy = isExtended ? null : GetIntegerValue(rs["order_by"])?.ToString(CultureInfo.InvariantCulture),
                RelatedId = isExtended ? null : rs.GetValue<string>("related_id"),
                SourceId = isExtended ? null : rs.GetValue<string>("source_id"),
                HelpTooltip = isExtended ? null : rs.GetValue<string>("help_tooltip"),
                SortDirection = isExtended ? null : (isSortDirectionPropertyExists ? rs.GetValue<string>("sort_direction") : null),
                IsHidden = !isExtended && GetBoolValue(rs["is_hidden", false]),
                IsHidden2 = !isExtended && GetBoolValue(rs["is_hidden2", false]),
                IsFederated = !isExtended && (isFederatedPropertyExists ? GetBoolValue(rs["is_federated", false]) : string.Equals(rs.GetValue<string>("data_type"), "federated", StringComparison.Ordinal)),
                IsDiscoverable = !isExtended && isDiscoverablePropertyExists && GetBoolValue(rs["is_discoverable", false]),
                IsKeyed = !isExtended && GetBoolValue(rs["is_keyed", false]),
                IsMultiValued = !isExtended && GetBoolValue(rs["is_multi_valued", false]),
                NotLockable = !isExtended && GetBoolValue(rs["not_lockable", false]),
                RangeInclusive = !isExtended && GetBoolValue(rs["range_inclusive", false]),
                CategoryBy = isExtended ? null : GetIntegerValue(rs["category_by"]),
                KeyedNameOrder = isExtended ? null : GetIntegerValue(rs["keyed_name_order"]),
                MaxRange = isExtended ? null : GetIntegerValue(rs["max_range"]),
                MinRange = isExtended ? null : GetIntegerValue(rs["min_range"]),
                SortOrder = isExtended ? null : GetIntegerValue(rs["sort_order"]),

                PrivatePermissionBehavior = isExtended ? rs.GetValue<string>("private_permission_behavior") : null,
                StorageTable = isExtended ? rs.GetValue<string>("storage_table") : null
            };

            // decimal_ builds a DecimalPropertyInfo, which derives from IntegerPropertyInfo. Any
            // unlisted type, undefined included, falls back to a plain PropertyInfo.
            switch (descriptor.DataType)
            {
                case InnovatorDataType.date_:
                {
                    return new DatePropertyInfo(descriptor);
                }

                case InnovatorDataType.decimal_:
                {
                    return new DecimalPropertyInfo(descriptor);
                }

                case InnovatorDataType.float_:
                {
                    return new FloatPropertyInfo(descriptor);
                }
                case InnovatorDataType.formatted_text_:
                {
                    return new FormattedTextPropertyInfo(descriptor);
                }
                case InnovatorDataType.integer_:
                {
                    return new IntegerPropertyInfo(descriptor);
                }
                case InnovatorDataType.text_:
                {
                    return new TextPropertyInfo(descriptor);
                }
                case InnovatorDataType.boolean_:
                {
                    return new BooleanPropertyInfo(descriptor);
                }
                case InnovatorDataType.foreign_:
                {
                    return new ForeignPropertyInfo(descriptor);
                }
                // Item properties are not constructed here; the descriptor goes to
                // ItemPropertyInfoCreator.CreateDependentOnName.
                case InnovatorDataType.item_:
                {
                    return ItemPropertyInfoCreator.CreateDependentOnName(descriptor);
                }
                case InnovatorDataType.md5_:
                {
                    return new SecuredStringPropertyInfo(descriptor);
                }
                case InnovatorDataType.ml_string_:
                {
                    return new MultiLingualStringPropertyInfo(descriptor);
                }
                case InnovatorDataType.mv_list_:
                {
                    return new MultiValueListPropertyInfo(descriptor);
                }
                case InnovatorDataType.ubigint_:
                {
                    return new UnsignedBigIntPropertyInfo(descriptor);
                }
                case InnovatorDataType.global_version_:
                {
                    return new GlobalVersionPropertyInfo(descriptor);
                }
                default:
                {
                    return new PropertyInfo(descriptor);
                }
            }
        }

        /// <summary>
        /// Builds a property from item XML, using oldPropertyInfo to fill in values that the XML
        /// leaves out. The result is always a plain PropertyInfo, whatever the data type, and only
        /// the fields set in the descriptor below are filled.
        /// </summary>
        internal static PropertyInfo Create(XmlElement propertyItemXml,
            ICacheItemType cacheItemType, ICacheProperties cacheProperties, Aras.Server.Core.Abstractions.Internal.IGetItem getItem, PropertyInfo oldPropertyInfo)
        {
            var name = BaseXml.GetNodeElement(propertyItemXml, "name");
            // Flags such as is_indexed and is_keyed count as true only for the exact text "1", so
            // an empty or missing element reads as false.
            var isIndexed = string.Equals(BaseXml.GetNodeElement(propertyItemXml, "is_indexed"), "1", StringComparison.Ordinal);
            var isKeyed = string.Equals(BaseXml.GetNodeElement(propertyItemXml, "is_keyed"), "1", StringComparison.Ordinal);
            var dataType = DataTypesConverter.StringToInnDataTypes(BaseXml.GetNodeElement(propertyItemXml, "data_type"));
            var isFederatedStr = BaseXml.GetNodeElement(propertyItemXml, "is_federated");
            var isFederated = string.Equals(isFederatedStr, "1", StringComparison.Ordinal);
            var isDiscoverableStr = BaseXml.GetNodeElement(propertyItemXml, "is_discoverable");
            var isDiscoverable = string.Equals(isDiscoverableStr, "1", StringComparison.Ordinal);
            var storedLengthStr = BaseXml.GetNodeElement(propertyItemXml, "stored_length");
            int? storedLength = null;
            if (!string.IsNullOrEmpty(storedLengthStr))
            {
                // Convert.ToInt32 with the invariant culture throws on text that is not numeric,
                // so a bad stored_length stops the whole build.
                storedLength = Convert.ToInt32(storedLengthStr, CultureInfo.InvariantCulture);
            }
            // prec and scale are read as nodes, not as text. A null node means the element is
            // absent, which lets the old value win below. An empty element leaves the value null.
            var precXml = propertyItemXml.SelectSingleNode("prec");
            int? prec = null;
            if (!string.IsNullOrEmpty(precXml?.InnerText))
            {
                prec = Convert.ToInt32(precXml.InnerText, CultureInfo.InvariantCulture);
            }
            var scaleXml = propertyItemXml.SelectSingleNode("scale");
            int? scale = null;
            if (!string.IsNullOrEmpty(scaleXml?.InnerText))
            {
                scale = Convert.ToInt32(scaleXml.InnerText, CultureInfo.InvariantCulture);
            }
            // is_required is the reverse of the other flags: it is false only for the exact text
            // "0". So a missing element counts as required when there is no old info.
            var isRequired = !string.Equals(BaseXml.GetNodeElement(propertyItemXml, "is_required"), "0", StringComparison.Ordinal);

            // The XPath for the default value comes from the cached metadata of the Property item
            // type's default_value property in "en". That is why cacheItemType and cacheProperties
            // are needed even for a plain build.
            var defaultValueXPath = cacheProperties
                .GetPropertyInfo(cacheItemType.GetItemType(CriteriaType.Name, @"Property").Id, @"default_value", "en")
                .Xpath;
            // These are the values used when there is no old info: a null default value, an empty
            // data source and no keyed name order.
            string defaultValue = null;
            var propertyDataSource = string.Empty;
            int? keyedNameOrder = null;

            // Each value whose element GetNodeElement returns as null, or whose node is absent, is
            // taken from oldPropertyInfo. Values that are present in the XML, even as empty text,
            // keep what was parsed above.
            if (oldPropertyInfo != null)
            {
                name = name ?? oldPropertyInfo.Name;

                if (precXml == null)
                {
                    prec = oldPropertyInfo.Prec;
                }

                if (scaleXml == null)
                {
                    scale = oldPropertyInfo.Scale;
                }

                if (BaseXml.GetNodeElement(propertyItemXml, "is_indexed") == null)
                {
                    isIndexed = oldPropertyInfo.IsIndexed;
                }

                if (BaseXml.GetNodeElement(propertyItemXml, "is_keyed") == null)
                {
                    isKeyed = oldPropertyInfo.IsKeyed;
                }

                if (BaseXml.GetNodeElement(propertyItemXml, "is_required") == null)
                {
                    isRequired = oldPropertyInfo.IsRequired;
                }

                if (isFederatedStr == null)
                {
                    isFederated = oldPropertyInfo.IsFederated;
                }

                if (isDiscoverableStr == null)
                {
                    isDiscoverable = oldPropertyInfo.IsDiscoverable;
                }
                // An unknown or missing data_type converts to undefined, and then the old data
                // type is kept.
                if (dataType == InnovatorDataType.undefined)
                {
                    dataType = oldPropertyInfo.DataType;
                }
                propertyDataSource = oldPropertyInfo.DataSource ?? propertyDataSource;
                // An empty stored_length and an absent one act the same way here, because both
                // leave storedLength null. For example, an empty stored_length element with an old
                // StoredLength of 64 gives 64, while an empty prec element with an old Prec of 10
                // gives null.
                storedLength = storedLength ?? oldPropertyInfo.StoredLength;

                // The default value and keyed name order are taken from the old info without any
                // check. The XML checks below replace them when the XML carries those properties.
                var value = oldPropertyInfo.DefaultValue;
                defaultValue = value;
                keyedNameOrder = oldPropertyInfo.KeyedNameOrder;
            }

            // A default value that is present but marked null becomes null; otherwise its text is
            // used.
            if (XmlItem.ItemPropertyExists(propertyItemXml, defaultValueXPath))
            {
                defaultValue = XmlItem.IsItemPropertyNull(propertyItemXml, defaultValueXPath) ? null : BaseXml.GetNodeElement(propertyItemXml, defaultValueXPath);
            }

            // A data source marked null becomes an empty string, not null. Otherwise the related
            // id comes from getItem.GetRelId.
            if (XmlItem.ItemPropertyExists(propertyItemXml, "data_source"))
            {
                propertyDataSource = XmlItem.IsItemPropertyNull(propertyItemXml, "data_source")
                    ? string.Empty
                    : getItem.GetRelId(propertyItemXml, "data_source");
            }

            // A keyed_name_order that is present but empty clears the order to null; any other
            // text must parse as an integer.
            if (XmlItem.ItemPropertyExists(propertyItemXml, "keyed_name_order"))
            {
                string keyedNameOrderStr = BaseXml.GetNodeElement(propertyItemXml, "keyed_name_order");
                // default null
                if (keyedNameOrderStr.Length == 0)
                {
                    keyedNameOrder = null;
                }
                else
                {
                    keyedNameOrder = Convert.ToInt32(keyedNameOrderStr, CultureInfo.InvariantCulture);
                }
            }

            // Fields not listed here, such as Id, Label or Xpath, stay at their default values in
            // this descriptor.
            var descriptor = new PropertyInfoDescriptor
            {
                DataSource = propertyDataSource,
                DataType = dataType,
                IsFederated = isFederated,
                IsDiscoverable = isDiscoverable,
                DefaultValue = defaultValue,
                IsIndexed = isIndexed,
                IsKeyed = isKeyed,
                IsRequired = isRequired,
                KeyedNameOrder = keyedNameOrder,
                Name = name,
                Prec = prec,
                Scale = scale,
                StoredLength = storedLength
            };

            return new PropertyInfo(descriptor);
        }

        /// <summary>
        /// Builds a SELECT over the table aliased as property: the common columns first, then
        /// either the regular-only or the extended-only set. The rows are ordered by
        /// KEYED_NAME_ORDER then NAME for regular properties, and by NAME alone for extended ones.
        /// Lines are joined with CRLF and a tab.
        /// </summary>
        internal static string SqlToGetFromDb(IInnovatorDatabase connection, string whereClause, bool isExtended, 
            ISessionI18nContext sessionI18NContext, bool isFederatedPropertyExists = true, 
            bool isDiscoverablePropertyExists = true, bool itemBehaviorXPropertyExists = true,
            bool isSortDirectionPropertyExists = true)
        {
            // DEFAULT_VALUE and LABEL pass two quoted column names, the real column and the
            // default column for the session's I18N context, to the function returned by
            // connection.sqlNull(). The result is aliased back to the plain name, so the row
            // reader finds it under default_value and label.
            string[] commonColumns = {
                "CLASSIFICATION",
                "COLUMN_ALIGNMENT",
                "COLUMN_WIDTH",
                "CONFIG_ID",
                "CREATED_BY_ID",
                "CREATED_ON",
                "CSS",
                "CURRENT_STATE",
                "DATA_SOURCE",
                "property.DATA_TYPE",
                string.Format(CultureInfo.InvariantCulture, "{0}({1}, {2}) DEFAULT_VALUE", connection.sqlNull(), connection.QuoteName(I18NHelperStatic.GetRealColumnNm("DEFAULT_VALUE", sessionI18NContext)), connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("DEFAULT_VALUE", sessionI18NContext))),
                "GENERATION",
                "ID",
                "IS_CURRENT",
                "IS_INDEXED",
                "IS_REQUIRED",
                "IS_RELEASED",
                "KEYED_NAME",
                string.Format(CultureInfo.InvariantCulture, "{0}({1}, {2}) LABEL", connection.sqlNull(), connection.QuoteName(I18NHelperStatic.GetRealColumnNm("LABEL", sessionI18NContext)), connection.QuoteName(I18NHelperStatic.GetDefaultColumnNm("LABEL", sessionI18NContext))),
                "LOCKED_BY_ID",
                "MAJOR_REV",
                "MANAGED_BY_ID",
                "MINOR_REV",
                "MODIFIED_BY_ID",
                "MODIFIED_ON",
                "NAME",
                "NAME as XPATH",
                "OWNED_BY_ID",
                "PATTERN",
                "PERMISSION_ID",
                "PREC",
                "READONLY",
                "SCALE",
                "STATE",
                "STORED_LENGTH",
                "TRACK_HISTORY",
                "TEAM_ID"
            };
            // Optional columns that may be missing are replaced by the constants '0' or NULL under
            // the same alias. This keeps the set of selected names fixed for the row reader.
            string[] columnsOnlyForRegualProperty = {
                "BEHAVIOR",
                "CATEGORY_BY",
                "CLASS_PATH",
                "DEFAULT_SEARCH",
                "FOREIGN_PROPERTY",
                "HELP_TEXT",
                "HELP_TOOLTIP",
                "IS_HIDDEN",
                "IS_HIDDEN2",
                "IS_KEYED",
                "IS_MULTI_VALUED",
                "ITEM_BEHAVIOR",
                "KEYED_NAME_ORDER",
                "MAX_RANGE",
                "MIN_RANGE",
                "NOT_LOCKABLE",
                "ORDER_BY",
                "RANGE_INCLUSIVE",
                "RELATED_ID",
                "SORT_ORDER",
                "SOURCE_ID",
                isFederatedPropertyExists ? "IS_FEDERATED" : "'0' as IS_FEDERATED",
                isDiscoverablePropertyExists ? "IS_DISCOVERABLE" : "'0' as IS_DISCOVERABLE",
                isSortDirectionPropertyExists ? "SORT_DIRECTION" : "NULL as SORT_DIRECTION"
            };

            // STORAGE_TABLE is a T-SQL subquery over INFORMATION_SCHEMA.COLUMNS. It takes one
            // table in schema @xp whose name starts with xPropertyValues and which has a column
            // named like the property. If nothing matches, the result is NULL. COLLATE
            // CATALOG_DEFAULT aligns the collations on both sides of each comparison.
            string[] columnPrivatePermissionBehaviorAndStorageTable = {
                "PRIVATE_PERMISSION_BEHAVIOR",
                "( " +
                    " SELECT TOP 1 TABLE_NAME " +
                    "  FROM INFORMATION_SCHEMA.COLUMNS col " +
                    "  WHERE col.COLUMN_NAME COLLATE CATALOG_DEFAULT = property.NAME " +
                    "    and col.TABLE_SCHEMA COLLATE CATALOG_DEFAULT = @xp" + //schema name
                    "    and col.TABLE_NAME COLLATE CATALOG_DEFAULT like N'xPropertyValues%'" +
                    ") as STORAGE_TABLE",
                itemBehaviorXPropertyExists ? "ITEM_BEHAVIOR" : "'fixed' as ITEM_BEHAVIOR",
            };

            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.AppendWindowsLine("SELECT");

            sqlBuilder.Append("\t");
            sqlBuilder.Append(string.Join(",\r\n\t", commonColumns));

            sqlBuilder.Append(",\r\n\t");
            sqlBuilder.Append(isExtended
                ? string.Join(",\r\n\t", columnPrivatePermissionBehaviorAndStorageTable)
                : string.Join(",\r\n\t", columnsOnlyForRegualProperty)
            );

            // This ends the column list before FROM, because the joined columns carry no trailing
            // line break.
            sqlBuilder.AppendWindowsLine();
            sqlBuilder.Append(@"FROM ");
            sqlBuilder.Append(isExtended ? connection.GetTableName("xPropertyDefinition") : connection.GetTableName("PROPERTY"));
            sqlBuilder.AppendWindowsLine(" property");

            // The isolation-level hints for cache queries go between the table alias and WHERE.
            sqlBuilder.AppendWindowsLine(connection.GetIsolationLevelSqlHintsForCacheQueries(true));

            sqlBuilder.Append(@"WHERE ");
            sqlBuilder.AppendWindowsLine(whereClause);
            sqlBuilder.Append(@"ORDER BY ");
            // KEYED_NAME_ORDER is selected only in the regular column set, so it can be ordered on
            // only when isExtended is false.
            if (!isExtended)
            {
                sqlBuilder.Append(@"KEYED_NAME_ORDER, ");
            }
            sqlBuilder.Append(@"NAME");

            return sqlBuilder.ToString();
        }

        /// <summary>
        /// Returns null only for DBNull. Any other value, including a null reference, goes to
        /// Conversions.ToInteger.
        /// </summary>
        private static int? GetIntegerValue(object value)
        {
            return Convert.IsDBNull(value) ? null : Conversions.ToInteger(value);
        }

        /// <summary>
        /// There is no DBNull check here; callers pass the indexer with false as its fallback.
        /// </summary>
        private static bool GetBoolValue(object value)
        {
            return Conversions.ToBoolean(value);
        }
    }
}
