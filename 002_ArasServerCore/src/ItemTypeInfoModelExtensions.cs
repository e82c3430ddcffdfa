/*
 * Extension methods on ItemTypeInfo that turn item type metadata into an XML element, SQL ORDER BY
 * text and select lists, and that check can-add permissions, clean up the database when a property
 * is deleted and look up lifecycle maps. Most methods read the type's properties through
 * ICacheProperties, keyed by the item type id. GetListOfColumnsToOrderBy works out the default
 * sort column names once and stores them on the model's OrderBy, and the XML export, GetOrderBy
 * and PopulateOrderByClause all build on that list. The SQL builders follow foreign and item
 * properties into joined tables through JoinToForeignTableIfNecessary, which records the joins on
 * the shared QueryDataInfo. PopulateOrderByClause writes its final clause into
 * queryDataInfo.OrderBy instead of returning it.
 */
#nullable enable
namespace Aras.Server.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Xml;

    using Aras.Mediator;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate;
    using Aras.Server.Lifecycle.Abstractions.Internal;
    using Aras.VisualBasic.CompilerServices;

    internal static class ItemTypeInfoModelExtensions
    {
        /// <summary>
        /// Boolean flags are written as "1" and "0", both as XML attribute values and as the SQL
        /// fallback value for null flag columns.
        /// </summary>
        private const string StrTrue = "1";
        private const string StrFalse = "0";
        /// <summary>
        /// Used both as an XML attribute name and as a column name in the pre-update select list.
        /// </summary>
        private const string VersioningDisciplinePropertyName = "manual_versioning";

        /// <summary>
        /// Builds a new "Item" element from myDoc and returns it without attaching it to the
        /// document, so the caller must append it.
        /// </summary>
        internal static XmlElement GetInstanceContentAsXmlElement(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties, XmlDocument myDoc)
        {
            XmlElement itemType = myDoc.CreateElement("Item");

            string? impl_type = null;
            // Federated types are written as "table", so the XML never carries "federated"; any
            // other value leaves impl_type null and the attribute is left out.
            if (itemTypeInfoModel.ImplementationType == ImplementationType.Table || itemTypeInfoModel.ImplementationType == ImplementationType.Federated)
            {
                impl_type = "table";
            }
            else if (itemTypeInfoModel.ImplementationType == ImplementationType.Polymorphic)
            {
                impl_type = "polymorphic";
            }

            AddAttribute(itemType, "implementation_type", impl_type);
            AddAttribute(itemType, "id", itemTypeInfoModel.Id);
            AddAttribute(itemType, "name", itemTypeInfoModel.Name);
            AddAttribute(itemType, "icon_label", itemTypeInfoModel.Label);
            AddAttribute(itemType, "label_plural", itemTypeInfoModel.LabelPlural);
            AddAttribute(itemType, "open_icon", itemTypeInfoModel.OpenIcon);
            AddAttribute(itemType, "close_icon", itemTypeInfoModel.CloseIcon);
            AddAttribute(itemType, "large_icon", itemTypeInfoModel.LargeIcon);
            AddAttribute(itemType, "revisions", itemTypeInfoModel.Revisions);
            AddAttribute(itemType, "instance_data", itemTypeInfoModel.InstanceData);
            AddAttribute(itemType, "permission_id", itemTypeInfoModel.PermissionId);
            AddAttribute(itemType, "class_structure", itemTypeInfoModel.Class_structure);
            AddAttribute(itemType, "structure_view", itemTypeInfoModel.StructureView);
            AddAttribute(itemType, "keyed_name", itemTypeInfoModel.KeyedName);
            // The cached default sort column names joined with commas, with no quoting or
            // direction; the call also fills the OrderBy cache if it is still empty.
            AddAttribute(itemType, "order_by", string.Join(",", itemTypeInfoModel.GetListOfColumnsToOrderBy(cacheProperties)));
            AddAttribute(itemType, "default_permission_id", itemTypeInfoModel.DefaultPermissionId);
            AddAttribute(itemType, "history_template", itemTypeInfoModel.HistoryTemplateId);
            AddAttribute(itemType, "is_versionable", itemTypeInfoModel.IsVersionable);
            AddAttribute(itemType, "is_dependent", itemTypeInfoModel.IsDependent);
            AddAttribute(itemType, "core", itemTypeInfoModel.Core);
            AddAttribute(itemType, "is_relationship", itemTypeInfoModel.IsRelationship);
            AddAttribute(itemType, "hide_where_used", itemTypeInfoModel.HideWhereUsed);
            AddAttribute(itemType, VersioningDisciplinePropertyName, VersioningDisciplineTypeHelper.ToString(itemTypeInfoModel.VersioningDisciplineType));
            AddAttribute(itemType, "unlock_on_logout", itemTypeInfoModel.UnlockOnLogout);
            AddAttribute(itemType, "use_src_access", itemTypeInfoModel.UseSrcAccess);
            // Formatted with the invariant culture so the attribute holds the same digits whatever
            // the server culture.
            AddAttribute(itemType, "default_page_size", itemTypeInfoModel.DefaultPageSize.ToString(CultureInfo.InvariantCulture));
            AddAttribute(itemType, "allow_private_permission", itemTypeInfoModel.AllowPrivatePermission);

            AddAttribute(itemType, "team_id", itemTypeInfoModel.TeamId);
            return itemType;
        }

        /// <summary>
        /// Flags are always written, false as "0" and true as "1", so a missing flag attribute
        /// never stands for false.
        /// </summary>
        private static void AddAttribute(XmlElement itemType, string name, bool field)
        {
            if (!field)
            {
                itemType.SetAttribute(name, StrFalse);
            }
            else
            {
                itemType.SetAttribute(name, StrTrue);
            }
        }

        /// <summary>
        /// A null value leaves the attribute out entirely, while an empty string is still written
        /// as an empty attribute.
        /// </summary>
        private static void AddAttribute(XmlElement itemType, string name, string? field)
        {
            if (field != null)
            {
                itemType.SetAttribute(name, field);
            }
        }

        /// <summary>
        /// Returns the default sort column names, computed on the first call and stored on the
        /// model so later calls return that same list instance. Properties with a numeric order_by
        /// come first in ascending number order, with ties kept in property order; a relationship
        /// that has none gets "sort_order"; keyed properties follow if not already listed. Example:
        /// a (order_by 2), b (order_by 1), c (order_by 2) and keyed k give b, a, c, k.
        /// </summary>
        internal static IList<string> GetListOfColumnsToOrderBy(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties)
        {
            if (itemTypeInfoModel.OrderBy == null)
            {
                // SortedList keeps the order_by numbers ascending, so negative numbers sort before
                // zero and positive numbers.
                var propsWithOrderBy = new SortedList<int, List<string>>();
                var keyedProps = new List<string>();
                var orderByColumns = new List<string>();

                foreach (var propertyInfoModel in itemTypeInfoModel.GetProperties(cacheProperties))
                {
                    // Foreign properties have no column of their own and are never sort keys.
                    if (!string.IsNullOrEmpty(propertyInfoModel.OrderBy)
                        && propertyInfoModel.DataType != InnovatorDataType.foreign_)
                    {
                        // A non-numeric order_by makes Convert.ToInt32 throw here, which aborts
                        // the whole computation and leaves the cache empty.
                        var orderbyNumber = Convert.ToInt32(propertyInfoModel.OrderBy, CultureInfo.InvariantCulture);
                        if (!propsWithOrderBy.TryGetValue(orderbyNumber, out var propsWithSameOrderBy))
                        {
                            propsWithSameOrderBy = new List<string>();
                            propsWithOrderBy.Add(orderbyNumber, propsWithSameOrderBy);
                        }

                        propsWithSameOrderBy.Add(propertyInfoModel.Name);
                    }
                    else if (propertyInfoModel.IsKeyed
                        && propertyInfoModel.DataType != InnovatorDataType.foreign_)
                    {
                        keyedProps.Add(propertyInfoModel.Name);
                    }
                }

                foreach (var propsWithSortOrder in propsWithOrderBy)
                {
                    orderByColumns.AddRange(propsWithSortOrder.Value);
                }

                // The sort_order fallback applies only when no property has an order_by; keyed
                // properties are still appended after it, e.g. sort_order, k.
                if (itemTypeInfoModel.IsRelationship && orderByColumns.Count == 0)
                {
                    orderByColumns.Add("sort_order");
                }

                foreach (var key in keyedProps)
                {
                    // List.Contains compares exactly, so names that differ only in case would both
                    // be kept.
                    if (!orderByColumns.Contains(key))
                    {
                        orderByColumns.Add(key);
                    }
                }

                itemTypeInfoModel.OrderBy = orderByColumns;
            }

            return itemTypeInfoModel.OrderBy;
        }

        /// <summary>
        /// Properties come from the cache by item type id, so every caller sees the same cached
        /// list.
        /// </summary>
        internal static PropertiesList GetProperties(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties)
        {
            return cacheProperties.GetPropertiesList(itemTypeInfoModel.Id);
        }

        /// <summary>
        /// Builds a comma-separated, table-qualified SQL sort list from the default columns,
        /// joining foreign tables as needed. Names with no matching property, such as a
        /// "sort_order" fallback the type does not define, are skipped. A column reached twice
        /// through the same alias is emitted only once, and "desc" in any case adds " DESC", for
        /// example alias.name DESC,alias.created_on.
        /// </summary>
        internal static string GetOrderBy(this ItemTypeInfo itemTypeInfoModel, IInnovatorDatabase innovatorDatabase, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IPermissions permissions, QueryDataInfo queryDataInfo)
        {
            var orderByColumns = itemTypeInfoModel.GetListOfColumnsToOrderBy(cacheProperties);

            var quotedOrderByColumns = new List<string>();
            var seenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var columnName in orderByColumns)
            {
                // Names are matched without regard to case by GetProperty; a null result means no
                // column is emitted for that name.
                var startProperty = itemTypeInfoModel.GetProperty(cacheProperties, columnName);
                if (startProperty == null)
                {
                    continue;
                }

                // For a foreign property this registers joins on queryDataInfo as a side effect,
                // before the column is known to be a duplicate.
                var resolved = ResolvePropertyChain(
                    itemTypeInfoModel,
                    startProperty,
                    cacheItemType,
                    cacheProperties,
                    permissions,
                    queryDataInfo,
                    innovatorDatabase);

                var alias = resolved.TableAlias;
                var propertyInfoModel = resolved.FinalProperty;

                // The final property's own name is used, so a foreign column sorts by the target
                // column of the joined table, not by the foreign property's name.
                var quotedColumnName = innovatorDatabase.QuoteName(propertyInfoModel.Name);
                var quotedQualifiedName = $"{innovatorDatabase.QuoteName(alias)}.{quotedColumnName}";

                // HashSet.Add returns false on a repeat, and the comparer ignores case, so
                // differently cased duplicates are dropped too.
                if (seenColumns.Add(quotedQualifiedName))
                {
                    // A null SortDirection compares as not true and gives no direction, which
                    // leaves the database's default ascending order.
                    var descOrder = propertyInfoModel.SortDirection?.Equals("desc", StringComparison.OrdinalIgnoreCase) == true
                        ? " DESC"
                        : string.Empty;
                    quotedOrderByColumns.Add($"{quotedQualifiedName}{descOrder}");
                }
            }

            return string.Join(",", quotedOrderByColumns);
        }

        /// <summary>
        /// Follows foreign properties to the property they point to, joining the needed tables,
        /// and returns the table alias and the final property.
        /// </summary>
        private static (string TableAlias, PropertyInfo FinalProperty) ResolvePropertyChain(
            ItemTypeInfo startItemType,
            PropertyInfo startProperty,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IPermissions permissions,
            QueryDataInfo queryDataInfo,
            IInnovatorDatabase innovatorDatabase)
        {
            // The instance table name doubles as the alias of the root table in the query.
            var currentTableName = startItemType.InstanceData;
            var currentProperty = startProperty;

            // Each pass moves one hop, so a foreign property whose target is itself foreign is
            // followed until a non-foreign property is reached.
            while (currentProperty.DataType == InnovatorDataType.foreign_)
            {
                var foreignPropertyInfo = currentProperty as ForeignPropertyInfo;
                // The data source property is the item property, on the current item type, through
                // which the foreign property reaches another item type.
                var dataSourceProperty = foreignPropertyInfo.GetDataSourceProperty(cacheProperties);
                var dataSourceItemType = cacheItemType
                    .GetItemType(CriteriaType.Id, dataSourceProperty.DataSource);

                // The next property is looked up on the data source item type by the id held in
                // ForeignProperty.
                currentProperty = cacheProperties
                    .GetPropertyInfoById(dataSourceItemType.Id, foreignPropertyInfo.ForeignProperty);

                // The secured clause for the target item type is passed into the join so the
                // joined table is filtered by that type's permissions.
                var secureWhere = permissions.GetSecuredFunctionClauseForItemType(null, dataSourceItemType, queryDataInfo);

                // The join is made from the current alias, and the alias it returns becomes the
                // table for the next hop and for the final column.
                currentTableName = (dataSourceProperty.GetSqlQueryBuilderInstance() as ItemPropertyInfoSqlQueryBuilder)
                    .JoinToForeignTableIfNecessary(
                        currentTableName,
                        secureWhere,
                        queryDataInfo,
                        null,
                        innovatorDatabase,
                        dataSourceItemType);
            }

            return (currentTableName, currentProperty);
        }

        internal static string TableName(this ItemTypeInfo itemTypeInfoModel, IInnovatorDatabase conn)
        {
            // The raw InstanceData is mapped to the database's table name by the connection.
            return conn.GetTableName(itemTypeInfoModel.InstanceData);
        }

        internal static string GetPropertyNamesForSelectAll(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties)
        {
            var props = itemTypeInfoModel.GetProperties(cacheProperties);

            // Only properties flagged CanBeSelectedFromDatabase are listed, each in literal square
            // brackets; with none the result is an empty string.
            return string.Join(",", props.Where(p => p.CanBeSelectedFromDatabase).Select(p => "[" + p.Name + "]"));
        }

        internal static PropertyInfo? GetProperty(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties, string propName)
        {
            // Returns the first property whose name matches without regard to case, or null when
            // there is none.
            var prop = itemTypeInfoModel.GetProperties(cacheProperties).FirstOrDefault(p => string.Equals(propName, p.Name, StringComparison.OrdinalIgnoreCase));

            return prop;
        }

        /// <summary>
        /// Builds queryDataInfo.OrderBy either from the type's default sort columns when the client
        /// sent nothing, or from the client's parsed order-by segments. Unknown, federated or
        /// disallowed names in the client text add nothing. The instance table's id is appended as
        /// the last key unless id already appears, and with no usable columns the clause sorts by
        /// id alone.
        /// </summary>
        internal static void PopulateOrderByClause(this ItemTypeInfo itemTypeInfoModel, IInnovatorDatabase innovatorDatabase, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IPermissions permissions, string orderByFromClient, II18NHelper i18NHelper, QueryDataInfo queryDataInfo, IXProperties xProperties, bool ignorePermissions)
        {
            var tableName = itemTypeInfoModel.InstanceData;
            var orderByClause = string.Empty;
            var idPropInOrderBy = false;

            if (string.IsNullOrEmpty(orderByFromClient))
            {
                // This call also fills the cached default list; with no default columns
                // orderByClause stays empty and only id is used.
                if (itemTypeInfoModel.GetListOfColumnsToOrderBy(cacheProperties).Count > 0)
                {
                    orderByClause = itemTypeInfoModel.GetOrderBy(innovatorDatabase, cacheItemType, cacheProperties, permissions, queryDataInfo);

                    // Detects id by text search for the quoted instance table and column, which
                    // matches only when id was resolved on the root table alias.
                    var expectedNameProperty = innovatorDatabase.QuoteName(tableName) + "." + innovatorDatabase.QuoteName("id");
                    idPropInOrderBy = orderByClause.Contains(expectedNameProperty);
                }
            }
            else
            {
                // parse request
                var orderColumns = new List<string>();
                var orderParams = new List<string>();

                // Declared as null first so the lambda body can call itself for nested segments
                // and rewritten foreign properties.
                Action<ItemTypeInfo, string, IEnumerable<OrderBySegment>>? processOrderBy = null;

                // Appends to orderColumns and orderParams, shared across all recursion levels, so
                // the final column order follows a depth-first walk of the segments.
                processOrderBy = (itInfo, tableAlias, orderBySegments) =>
                {
                    // Lazy so the allowed xProperties of this level's item type are fetched at
                    // most once, and only when an xProperty name appears.
                    var allowedXPropsLazy = new Lazy<ICollection<PropertyInfo>>(() => xProperties.GetAllowedXProperties(itInfo.Id, true));
                    foreach (var orderBySegment in orderBySegments)
                    {
                        var columnTableAlias = tableAlias;
                        var orderProp = orderBySegment.PropertyName;
                        var order = orderBySegment.Order;

                        PropertyInfo? property;
                        // A segment with nested segments on a non-extended item property joins its
                        // data source table and recurses under the new alias, adding no column of
                        // its own. Otherwise the segment falls through and is sorted by the named
                        // property itself, ignoring its nested segments.
                        if (orderBySegment.InternalSegments.Any())
                        {
                            // Order through an item property by the properties of its data source item type
                            if (cacheProperties.GetPropertyInfo(itInfo.Id, orderProp) is ItemPropertyInfo orderByThroughProperty && !orderByThroughProperty.IsExtended)
                            {
                                var dataSourceItemType = cacheItemType
                                    .GetItemType(CriteriaType.Id, orderByThroughProperty.DataSource);

                                var secureWhere = permissions.GetSecuredFunctionClauseForItemType(null, dataSourceItemType, queryDataInfo);

                                var foreignTableAlias = (orderByThroughProperty.GetSqlQueryBuilderInstance() as ItemPropertyInfoSqlQueryBuilder)
                                    .JoinToForeignTableIfNecessary(
                                        columnTableAlias,
                                        secureWhere,
                                        queryDataInfo,
                                        null,
                                        innovatorDatabase,
                                        dataSourceItemType);
                                processOrderBy(dataSourceItemType, foreignTableAlias, orderBySegment.InternalSegments);
                                continue;
                            }
                        }

                        // Only xProperties allowed for this item type are accepted; an unknown or
                        // disallowed name leaves property null and the segment is skipped.
                        if (XProperties.IsXPropertyName(orderProp))
                        {
                            // xProperty values live in a separate table joined to the instance table.
                            property = allowedXPropsLazy.Value.SingleOrDefault(propInfo => string.Equals(propInfo.Name, orderProp, StringComparison.OrdinalIgnoreCase));
                            if (property != null)
                            {
                                var propBuilder = property.GetSqlQueryBuilderInstance();
                                propBuilder.AddJoinForXPropertyValuesTable(tableName, queryDataInfo, ignorePermissions, innovatorDatabase);
                                // The column is then qualified with the alias of the joined
                                // xProperty values table instead of the current table alias.
                                columnTableAlias = propBuilder.GetForeignTableAlias(tableName);
                            }
                        }
                        else
                        {
                            // Plain names are looked up case-insensitively; a name with no
                            // property is silently skipped.
                            property = itInfo.GetProperty(cacheProperties, orderProp);
                        }

                        if (property != null && !property.IsFederated)
                        {
                            // A foreign property is rewritten as a segment through its data source
                            // item property with the target property nested, then processed at the
                            // same level, which sends it down the join branch above.
                            if (property.DataType == InnovatorDataType.foreign_)
                            {
                                var orderBySegmentFromForeignProperty = GetDataSourcePropertyOrderBySegment(cacheProperties, property as ForeignPropertyInfo, orderBySegment);

                                processOrderBy(itInfo, tableAlias, new List<OrderBySegment> { orderBySegmentFromForeignProperty });
                            }
                            else
                            {
                                // The id check ignores case, so the later id tie-breaker is not
                                // appended twice.
                                if (string.Equals(property.Name, "id", StringComparison.OrdinalIgnoreCase))
                                {
                                    idPropInOrderBy = true;
                                }

                                orderColumns.Add(innovatorDatabase.QuoteName(columnTableAlias) + "." + innovatorDatabase.QuoteName(property.Name));
                                // Only the exact uppercase words are kept; "desc" or any other
                                // text gives an empty direction, which leaves the database default
                                // ascending order.
                                var orderParam = order.Equals("DESC", StringComparison.Ordinal)
                                    ? "DESC"
                                    : order.Equals("ASC", StringComparison.Ordinal) ? "ASC" : string.Empty;
                                // orderParams grows in step with orderColumns so index i of each
                                // list describes the same column.
                                orderParams.Add(orderParam);
                            }
                        }
                    }
                };

                var orderBySegments = OrderByParser.Parse(orderByFromClient);
                // The root call uses the instance table name as the alias, matching how other
                // joins are anchored.
                processOrderBy(itemTypeInfoModel, itemTypeInfoModel.InstanceData, orderBySegments);

                // Each entry is written as " column direction" and entries are separated by
                // commas, e.g. " t.a DESC, t.b " for a descending a and an unspecified b.
                for (int i = 0; i < orderColumns.Count; i++)
                {
                    if (orderByClause.Length > 0)
                    {
                        orderByClause += ",";
                    }

                    orderByClause += " " + orderColumns[i] + " " + orderParams[i];
                }
            }

            var orderBy = " ORDER BY ";
            if (!string.IsNullOrEmpty(orderByClause))
            {
                orderBy += orderByClause;

                // Adding the instance table's id as a final key gives rows with equal sort values
                // a defined order.
                if (!idPropInOrderBy)
                {
                    orderBy += ", " + innovatorDatabase.QuoteName(tableName) + ".id";
                }
            }
            else
            {
                orderBy += innovatorDatabase.QuoteName(tableName) + ".id";
            }

            queryDataInfo.OrderBy = orderBy;
        }

        /// <summary>
        /// Turns a foreign property's segment into a two-level segment: the outer level names the
        /// data source item property and the inner level names the target property on the related
        /// item type. The inner level keeps the original order and nested segments, while the outer
        /// level carries no order.
        /// </summary>
        private static OrderBySegment GetDataSourcePropertyOrderBySegment(ICacheProperties cacheProperties, ForeignPropertyInfo foreignPropertyInfo, OrderBySegment foreignPropertyOrderBySegment)
        {
            var dataSourceProperty = foreignPropertyInfo.GetDataSourceProperty(cacheProperties);

            // The data source property's DataSource is used as the related item type id when
            // looking up the target property.
            var foreignPropertyWhichBelongsToRelatedItemType = cacheProperties.GetPropertyInfoById(dataSourceProperty.DataSource, foreignPropertyInfo.ForeignProperty);
            var internalSegments = new List<OrderBySegment>
            {
                new OrderBySegment
                {
                    PropertyName = foreignPropertyWhichBelongsToRelatedItemType.Name,
                    Order = foreignPropertyOrderBySegment.Order,
                    InternalSegments = foreignPropertyOrderBySegment.InternalSegments
                }
            };

            var newOrderBySegment = new OrderBySegment
            {
                PropertyName = dataSourceProperty.Name,
                InternalSegments = internalSegments
            };

            return newOrderBySegment;
        }

        internal static LCMapsList GetLifeCycles(this ItemTypeInfo itemTypeInfoModel, ICacheLifecycle cacheLifecycle)
        {
            // Lifecycle maps come from the lifecycle cache by item type id.
            return cacheLifecycle.GetLcMaps(itemTypeInfoModel.Id);
        }

        /// <summary>
        /// Loads the explicitly allowed xProperty entries, fetches their definitions in one batch
        /// call, and fills each entry from its definition. The returned collection is the same one
        /// read from the cache, now populated.
        /// </summary>
        internal static ICollection<ExplicitAllowedXProperty> GetExplicitXProperties(this ItemTypeInfo itemTypeInfoModel, ICacheXProperties cache)
        {
            var xPropertiesId = cache.GetExplicitAllowedXPropertiesList(itemTypeInfoModel.Id);
            var xPropertiesById = cache.GetXProperties(xPropertiesId.Select(xProp => xProp.Id));

            foreach (var xProperty in xPropertiesId)
            {
                xProperty.PopulateByDefinition(xPropertiesById[xProperty.Id]);
            }

            return xPropertiesId;
        }

        /// <summary>
        /// Checks can-add over every classification of the class structure, stopping at the first
        /// that passes. Each inner check is told not to throw, so the exception is raised here only
        /// once all classifications fail and doThrowExIfNoCanAdd is set. A relationship that uses
        /// source access returns false at once, without throwing.
        /// </summary>
        internal static bool HasCanAdd(this ItemTypeInfo itemTypeInfoModel, IErrorLookup errorLookup, IGetItem getItem, XmlElement item, bool doThrowExIfNoCanAdd, ISecurityPermissions permissions)
        {
            if (itemTypeInfoModel.IsRelationshipAndUseSrcAccess)
            {
                return false;
            }

            foreach (var stuct in itemTypeInfoModel.ClassStructure.Items)
            {
                if (HasCanAdd(itemTypeInfoModel, errorLookup, getItem, item, stuct.ClassFullName, false, permissions))
                {
                    return true;
                }
            }

            if (doThrowExIfNoCanAdd)
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(PermissionsNoCanAddFoundException), new FailedItemDetails(item), getItem);
            }

            return false;
        }

        /// <summary>
        /// Grants can-add when the user holds the root identity or any identity listed for this
        /// classification; a relationship that uses source access is refused without throwing.
        /// </summary>
        internal static bool HasCanAdd(this ItemTypeInfo itemTypeInfoModel, IErrorLookup errorLookup, IGetItem getItem, XmlElement item, string classification, bool doThrowExIfNoCanAdd, ISecurityPermissions permissions)
        {
            if (itemTypeInfoModel.IsRelationshipAndUseSrcAccess)
            {
                return false;
            }

            string[] identities = itemTypeInfoModel.CanAddIdentityIDs.Items(classification);

            if (permissions.UserHasRootIdentity() || permissions.IdentityListHasId(identities))
            {
                return true;
            }

            if (doThrowExIfNoCanAdd)
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(PermissionsNoCanAddFoundException), new FailedItemDetails(item), getItem);
            }

            return false;
        }

        internal static IList<PropertyInfo> GetPropertiesOfTypeFile(this ItemTypeInfo itemTypeInfoModel, ICacheProperties cacheProperties)
        {
            // Picks item properties whose data source equals the id registered for the "File"
            // special item type; the comparison is ordinal.
            return itemTypeInfoModel.GetProperties(cacheProperties)
                .Where(propertyInfo =>
                    propertyInfo.DataType == InnovatorDataType.item_ &&
                    string.Equals(propertyInfo.DataSource, Files.CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal))
                .ToList();
        }

        /// <summary>
        /// Chooses the wrapper for the updated row: the ItemType table takes precedence over the
        /// relationship check, and all other types get the plain wrapper.
        /// </summary>
        internal static UpdatedItemInfoFromDb CreateUpdatedItemInfoFromDb(this ItemTypeInfo itemTypeInfoModel, InnovatorDataSet dataSet)
        {
            var tableName = itemTypeInfoModel.InstanceData;

            if (string.Equals("ITEMTYPE", tableName, StringComparison.Ordinal))
            {
                return new UpdatedItemTypeInfoFromDb(dataSet);
            }
            if (itemTypeInfoModel.IsRelationship)
            {
                return new UpdatableRelationshipInfo(dataSet);
            }

            return new UpdatedItemInfoFromDb(dataSet);
        }

        /// <summary>
        /// Returns a select list of the columns read before an update, each aliased to its own name
        /// and separated by CRLF. The ItemType table also gets its metadata columns, with null
        /// relationship and versionable flags replaced through conn.sqlNull() by a constant
        /// parameter.
        /// </summary>
        internal static string GetColumnsToSelectFromInstanceTableBeforeUpdate(this ItemTypeInfo itemTypeInfoModel, IInnovatorDatabase conn, InnovatorDBCommandParameterCollection sqlCmdParams, string instanceTableAlias)
        {
            var tableName = itemTypeInfoModel.InstanceData;
            string sqlCmd = string.Create(CultureInfo.InvariantCulture,
                    $"{instanceTableAlias}.id id,\r\n" +
                $"{instanceTableAlias}.permission_id permission_id,\r\n" +
                $"{instanceTableAlias}.classification classification,\r\n" +
                $"{instanceTableAlias}.locked_by_id locked_by_id,\r\n" +
                $"{instanceTableAlias}.team_id team_id,\r\n" +
                $"{instanceTableAlias}.current_state current_state,\r\n" +
                $"{instanceTableAlias}.owned_by_id owned_by_id,\r\n" +
                $"{instanceTableAlias}.managed_by_id managed_by_id");

            if (string.Equals("ITEMTYPE", tableName, StringComparison.Ordinal))
            {
                // The constant's placeholder comes from sqlCmdParams, so the caller must run the
                // command with that same parameter collection.
                var valOne = sqlCmdParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool0);
                sqlCmd += string.Create(CultureInfo.InvariantCulture,
                    $",\r\n" +
                    $"{instanceTableAlias}.name name,\r\n" +
                    $"{instanceTableAlias}.instance_data instance_data,\r\n" +
                    $"{instanceTableAlias}.implementation_type implementation_type, \r\n" +
                    $"{conn.sqlNull()}({instanceTableAlias}.is_relationship,{valOne}) is_relationship,\r\n" +
                    $"{conn.sqlNull()}({instanceTableAlias}.is_versionable,{valOne}) is_versionable,\r\n" +
                    $"{instanceTableAlias}.{VersioningDisciplinePropertyName} versioning_discipline");
            }

            return sqlCmd;
        }

        /// <summary>
        /// Acts only for Property items being deleted: it removes the database objects of the
        /// property and sets sourceId to its owning item type id. Other item types and other purge
        /// modes leave everything, including sourceId, unchanged.
        /// </summary>
        internal static void PurgeSpecificDependencies(this ItemTypeInfo itemTypeInfoModel, Delete.PurgeItemMode mode, IDatabase database, IErrorLookup errorLookup, ICache cache, II18NHelper i18NHelper, string? parentId, Dictionary<string, List<string>> itemsToDeleteIDs, string id, ref string? sourceId)
        {
            var tableName = itemTypeInfoModel.InstanceData;
            if (string.Equals("PROPERTY", tableName, StringComparison.Ordinal))
            {
                InnovatorDatabase conn = database.InnDatabase;
                if (mode != Delete.PurgeItemMode.Delete)
                {
                    return;
                }

                // When the parent item type is itself in the delete set, the column work below is
                // skipped and only the decimal type drop runs.
                bool skipDropCol = !string.IsNullOrEmpty(parentId) && itemsToDeleteIDs.ContainsKey(parentId);
                var pTable = conn.GetTableName("PROPERTY");
                var iTable = conn.GetTableName("ITEMTYPE");

                // Reads the property row together with its owning ItemType; null flags come back
                // as "0" through @str_zero, and FKTABLE is the instance table of the property's
                // data source item type.
                string sqlCmd = $@"SELECT
pt.[NAME] AS [NAME],
pt.[SOURCE_ID] AS [SOURCE_ID],
pt.[DATA_TYPE] AS [DATA_TYPE],
{conn.sqlNull()}(pt.[IS_KEYED], @str_zero) AS [IS_KEYED],
{conn.sqlNull()}(pt.[IS_INDEXED], @str_zero) AS [IS_INDEXED],
{conn.sqlNull()}(pt.[IS_FEDERATED], @str_zero) AS [IS_FEDERATED],
it.[INSTANCE_DATA] AS [INSTANCE_DATA],
(SELECT [INSTANCE_DATA] FROM {iTable} WHERE [ID] = pt.[DATA_SOURCE]) AS [FKTABLE]
FROM {pTable} pt, {iTable} it
WHERE pt.[ID] = @id AND it.[ID] = pt.[SOURCE_ID]";

                var sqlCmdParams = new InnovatorDBCommandParameterCollection
                {
                    { "@id", InnovatorDataType.item_, id },
                    { "@str_zero", InnovatorDataType.string_, StrFalse }
                };

                IInnovatorDataSet dataSet = conn.ExecuteSelectCommand(sqlCmd, sqlCmdParams);
                var dataTypeFromDb = dataSet.GetValue<string>("data_type");
                // The comparison is exact, so a user-defined type named DATA_TYPE_ plus the
                // property id is dropped only for the data type "decimal".
                if (string.Equals("decimal", dataTypeFromDb, StringComparison.Ordinal))
                {
                    // drop the user-defined data type that belongs to the decimal property
                    var dataTypeName = string.Format(CultureInfo.InvariantCulture, "DATA_TYPE_{0}", id);

                    conn.DropUserDefinedDataType(dataTypeName);
                }

                if (!skipDropCol)
                {
                    var propertyName = dataSet.GetValue<string>("name");
                    sourceId = dataSet.GetValue<string>("source_id");
                    var isKeyedPropertyFromDb = Conversions.ToBoolean(dataSet["is_keyed", false]);
                    var isIndexedPropertyFromDb = Conversions.ToBoolean(dataSet["is_indexed", false]);
                    var isFederatedTypeFromDb = Conversions.ToBoolean(dataSet["is_federated", false]);
                    var tableNameFromDb = dataSet.GetValue<string>("instance_data");
                    var fkTableName = dataSet.GetValue<string>("fkTable") ?? string.Empty;

                    // The id property can never be dropped; a SOAP fault is raised instead, and
                    // the check is case-sensitive.
                    if (string.Equals(propertyName, "id", StringComparison.Ordinal))
                    {
                        var tmpResponse = BaseXml.CreateNewXMLDocument();
                        var errmsg = errorLookup.Lookup("PurgeItemEx2_FailedDeleteProperty");
                        Soap.SetErrorMessage(tmpResponse, FaultCodes.Aras_GeneralServerFault, errmsg, "Property with name \"id\" cannot be deleted");
                        throw new InnovatorServerException(tmpResponse);
                    }

                    // Only properties that are not federated, foreign or ml_string take this path;
                    // ml_string has its own branch, and foreign or federated ones drop no column
                    // here.
                    if (!isFederatedTypeFromDb
                        && !string.Equals(dataTypeFromDb, "foreign", StringComparison.Ordinal)
                        && !string.Equals(dataTypeFromDb, "ml_string", StringComparison.Ordinal))
                    {
                        // Unique constraint, index and column constraints are removed before the
                        // column, because the database will not drop a column still used by them.
                        if (isKeyedPropertyFromDb)
                        {
                            database.RemoveFromUniqueConstraint(sourceId, tableNameFromDb, id);
                        }

                        if (isIndexedPropertyFromDb)
                        {
                            conn.RemoveIndex(tableNameFromDb, propertyName);
                        }

                        conn.DropColumnConstraints(tableNameFromDb, propertyName);

                        // A foreign key is looked for only on source_id and related_id.
                        if (string.Equals(propertyName, "source_id", StringComparison.Ordinal)
                            || string.Equals(propertyName, "related_id", StringComparison.Ordinal))
                        {
                            // see if it is required to drop foreign key constraint
                            var fkName = conn.GetExistentFKName(tableNameFromDb, propertyName);
                            if (!string.IsNullOrEmpty(fkName))
                            {
                                sqlCmd = "ALTER TABLE " + conn.GetTableName(tableNameFromDb) + " DROP CONSTRAINT " + fkName;
                                string sqlCmdRevert = string.Empty;

                                // The revert statement recreates the key against the id column of
                                // the data source table; without such a table it stays empty.
                                if (!string.IsNullOrEmpty(fkTableName))
                                {
                                    sqlCmdRevert = " ALTER TABLE " + conn.GetTableName(tableNameFromDb) + " ADD CONSTRAINT " + fkName + " FOREIGN KEY (" + conn.QuoteName(propertyName) + ") REFERENCES " + conn.GetTableName(fkTableName) + "(id)";
                                }

                                conn.ExecuteDDL(sqlCmd, ref sqlCmdRevert);
                            }
                        }

                        conn.DropColumn(tableNameFromDb, propertyName);
                    }
                    else if (string.Equals(dataTypeFromDb, "ml_string", StringComparison.Ordinal))
                    {
                        // ml_string
                        var propertyTranslations = i18NHelper.GetTranslationsList4Property(propertyName, sourceId);
                        for (var eacht1 = 0; eacht1 < propertyTranslations.Count; eacht1++)
                        {
                            // Drop the ML columns
                            var currentTranslation = propertyTranslations[eacht1];
                            var colName = currentTranslation.Name;
                            conn.DropColumnConstraints(tableNameFromDb, colName);
                            conn.DropColumn(tableNameFromDb, colName);
                        }
                    }
                    // Clears the cached property list of the source item type so later reads no
                    // longer return the deleted property.
                    cache.ClearCachedItemById("Property", sourceId, "ClearPropertiesInCache");
                    if (conn.SecuredFunctionExists(tableNameFromDb))
                    {
                        // Where a secured function exists for the table, it is rebuilt so it
                        // matches the changed columns.
                        conn.RebuildSqlModule(tableNameFromDb, "secured");
                    }
                }
            }
        }

        internal static LifeCycleMapInfo? GetDefaultLcMap(this ItemTypeInfo itemTypeInfoModel, IActionProcessor actionProcessor, string classification)
        {
            // The first map id for the classification is the default; with no ids the result is
            // null and nothing is processed.
            var lcMapIds = itemTypeInfoModel.LCMapIDs.Items(classification);
            return lcMapIds.Length == 0
                ? null
                : actionProcessor.Process(new GetLcMapById(lcMapIds[0]));
        }
    }
}
