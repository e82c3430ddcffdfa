/*
 * Turns a MacPolicy.Collection.Contains call in a policy expression into a SQL predicate of the
 * form value = ANY (subquery). The first parameter is a property naming an item attribute, whose
 * subquery comes from ItemAttributeSqlGenerator for the current user or current item. The second
 * parameter becomes a cast literal, a column of the environment attribute alias, or a qualified
 * table column. For xProperties, the needed joins are added to the shared context.JoinStatements.
 * The static definitions register the accepted signatures.
 */
using System;
using System.Linq;

using Aras.QueryBuilder;

using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CollectionContainsMethodCodeGenerator : IMethodCodeGenerator
    {
        /// <summary>
        /// Query item aliases recognised by GetTableAlias, mapped to the SQL table aliases below.
        /// The attribute alias qualifies columns produced for environment attribute parameters.
        /// </summary>
        private const string UserQueryItemAlias = "CurrentUser";
        private const string ItemQueryItemAlias = "CurrentItem";

        private const string UserTableAlias = "user";
        private const string ItemTableAlias = "item";
        private const string EnvironmentAttributeTableAlias = "attribute";

        private readonly ICachePermissions _permissionsCache;
        private readonly ItemAttributeSqlGenerator _itemAttributeSqlGenerator;
        private readonly ICacheItemType _itemTypeCache;
        private readonly InnovatorDatabase _database;
        private readonly DbParameterReplacer _parameterReplacer;
        private readonly IXProperties _xProperties;

        public CollectionContainsMethodCodeGenerator(ICachePermissions permissionsCache, ICacheItemType itemTypeCache, IXProperties xProperties, ItemAttributeSqlGenerator itemAttributeSqlGenerator, InnovatorDatabase database)
        {
            _permissionsCache = permissionsCache;
            _itemAttributeSqlGenerator = itemAttributeSqlGenerator;
            _itemTypeCache = itemTypeCache;
            _database = database;
            _xProperties = xProperties;
            _parameterReplacer = new DbParameterReplacer(database);
        }

        /// <summary>
        /// The first parameter must be a Property, or the cast throws InvalidCastException. The
        /// second is converted using the item attribute's declared type, so both sides of ANY
        /// compare as the same type.
        /// </summary>
        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            var collection = (Property)expression.Parameters[0];
            var collectionClause = GetItemAttributeSqlClause(collection, context);

            var constant = expression.Parameters[1];
            var constantType = GetConstantTargetDataType(collection);
            var constantSql = GetValueSql(constant, constantType, context);

            return FormattableString.Invariant($"{constantSql} = ANY ({collectionClause})");
        }

        /// <summary>
        /// Looks up the item attribute by the property name and resolves the item type for the
        /// query item's alias. It then lets ItemAttributeSqlGenerator produce the subquery text for
        /// that entity type.
        /// </summary>
        private string GetItemAttributeSqlClause(Property collection, MethodGeneratorContext context)
        {
            var itemAttributeInfo = _permissionsCache.GetItemAttributeByName(collection.QueryItemProperty.Name);

            var queryItem = collection.QueryItemProperty.QueryItem;
            var itemTypeInfo = ConvertToItemTypeInfo(queryItem, context);
            var entityType = CurrentEntityTypeGetter.GetEntityType(queryItem.Alias);

            return _itemAttributeSqlGenerator.Generate(itemAttributeInfo, itemTypeInfo, entityType);
        }

        private string GetValueSql(Value value, InnovatorDataType targetDataType, MethodGeneratorContext context)
        {
            // The environment attribute arm must stay before the plain Constant arm, because both
            // match a Constant. Any value other than a Constant or Property throws.
            return value switch
            {
                Constant constant when IsEnvironmentAttribute(constant) => GetParameterIdentifier(constant),
                Constant constant => _database.sqlCast(constant.Value, targetDataType),
                Property property => GetPropertyIdentifier(property, context),
                _ => throw new InvalidOperationException(FormattableString.Invariant($"Unsupported argument type: {value.GetType()}"))
            };
        }

        private static bool IsEnvironmentAttribute(Constant constant)
        {
            return EnvironmentAttributeInfo.IsValidName(constant.RawValue);
        }

        /// <summary>
        /// Drops the first character of the raw value and turns the rest into a safe object name.
        /// The result is qualified with the attribute alias, so a raw value of length n names a
        /// column built from its last n-1 characters.
        /// </summary>
        private static string GetParameterIdentifier(Constant parameter)
        {
            var safeParameterName = SqlQueryHelper.GetSafeDbObjectName(parameter.RawValue[1..]);

            return FormattableString.Invariant($"{EnvironmentAttributeTableAlias}.{safeParameterName}");
        }

        /// <summary>
        /// An xProperty lives in a separate values table. Its column is qualified by that table's
        /// foreign alias, and the join is generated through a throwaway DumbQueryDataInfo. The
        /// join's command parameters are substituted into the statement text by DbParameterReplacer
        /// before it is merged into context.JoinStatements, where identical statements are stored
        /// once.
        /// </summary>
        private string GetPropertyIdentifier(Property property, MethodGeneratorContext context)
        {
            var propertyInfo = ConvertToPropertyInfo(property);
            var itemType = ConvertToItemTypeInfo(property.QueryItemProperty.QueryItem, context);

            string tableName;
            var tableAlias = GetTableAlias(property.QueryItemProperty.QueryItem);
            if (propertyInfo is AllowedXProperty)
            {
                tableName = _database.QuoteName(propertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableAlias));

                var dummyQueryDataInfo = new DumbQueryDataInfo(itemType);

                propertyInfo.GetSqlQueryBuilderInstance().AddJoinForXPropertyValuesTable(tableAlias, dummyQueryDataInfo, true, _database);

                var parameters = dummyQueryDataInfo.DbCommandParameters;
                context.JoinStatements.UnionWith(dummyQueryDataInfo.JoinStatements.Select(s => _parameterReplacer.Replace(s, parameters, propertyInfo)));
            }
            else
            {
                tableName = _database.QuoteName(tableAlias);
            }

            var columnName = _database.QuoteName(propertyInfo.Name);

            return FormattableString.Invariant($"{tableName}.{columnName}");
        }

        private PropertyInfo ConvertToPropertyInfo(Property property)
        {
            var itemTypeId = property.QueryItemProperty.QueryItem.ItemTypeId;
            var propertyName = property.QueryItemProperty.Name;
            return _xProperties.GetPropertyInfoForItemType(itemTypeId, propertyName);
        }

        /// <summary>
        /// Only the CurrentUser and CurrentItem aliases are accepted, and any other alias throws
        /// InvalidOperationException.
        /// </summary>
        private static string GetTableAlias(QueryItem queryItem)
        {
            return queryItem.Alias switch
            {
                UserQueryItemAlias => UserTableAlias,
                ItemQueryItemAlias => ItemTableAlias,
                _ => throw new InvalidOperationException(FormattableString.Invariant($"Unknown alias: {queryItem.Alias}"))
            };
        }

        /// <summary>
        /// The target type is the item attribute's own type. For example, a constant compared
        /// against an integer attribute is cast as an integer.
        /// </summary>
        private InnovatorDataType GetConstantTargetDataType(Property collection)
        {
            var itemAttributeInfo = _permissionsCache.GetItemAttributeByName(collection.QueryItemProperty.Name);

            return itemAttributeInfo.Type;
        }

        /// <summary>
        /// The current item uses the item type from the context, and the current user loads its
        /// item type by id from the cache. Any other entity type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private ItemTypeInfo ConvertToItemTypeInfo(QueryItem queryItem, MethodGeneratorContext context)
        {
            return CurrentEntityTypeGetter.GetEntityType(queryItem.Alias) switch
            {
                CurrentEntityType.CurrentItem => context.ItemTypeInfo,
                CurrentEntityType.CurrentUser => _itemTypeCache.GetItemType(CriteriaType.Id, queryItem.ItemTypeId),
                var entityType => throw new ArgumentOutOfRangeException(nameof(entityType))
            };
        }

        /// <summary>
        /// Signatures whose second argument is a constant, one per collection type, all sharing the
        /// same method identifier.
        /// </summary>
        public static MethodDefinition StringCollectionConstant { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.String, ConstantType.Instance);
        public static MethodDefinition IntegerCollectionConstant { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Integer, ConstantType.Instance);
        public static MethodDefinition ListCollectionConstant { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.List, ConstantType.Instance);
        public static MethodDefinition BooleanCollectionConstant { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Boolean, ConstantType.Instance);
        public static MethodDefinition ItemCollectionConstant { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Item, ConstantType.Instance);

        /// <summary>
        /// Signatures whose second argument is a property, with the property type matching the
        /// collection type.
        /// </summary>
        public static MethodDefinition StringCollectionProperty { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.String, PropertyType.String);
        public static MethodDefinition IntegerCollectionProperty { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Integer, PropertyType.Integer);
        public static MethodDefinition ListCollectionProperty { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.List, PropertyType.List);
        public static MethodDefinition BooleanCollectionProperty { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Boolean, PropertyType.Boolean);
        public static MethodDefinition ItemCollectionProperty { get; } = new ((MultiPartIdentifier)"MacPolicy.Collection.Contains", CollectionType.Item, PropertyType.Item);
    }
}
