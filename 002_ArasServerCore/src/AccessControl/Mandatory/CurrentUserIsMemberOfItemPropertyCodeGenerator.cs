/*
 * Generates the IsMemberOf test for an item property that must reference Identity items. Generate
 * resolves the property through IXProperties and rejects it unless its data source is
 * IdentityItemTypeId. It then builds a quoted table.column identifier and searches for that value
 * inside @identity_list. An allowed XProperty keeps its value in a separate table, so its query
 * builder supplies joins. Each join passes through DbParameterReplacer and is added to the
 * context's shared JoinStatements, which the final query must include.
 */
using System;
using System.Linq;
using Aras.QueryBuilder;

using QueryValueType = Aras.Server.Core.AccessControl.Mandatory.QueryValueType;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class CurrentUserIsMemberOfItemPropertyCodeGenerator : IMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentUser.IsMemberOf", PropertyType.Item);

        private const string IdentityItemTypeId = "E582AB17663F4EF28460015B2BE9E094";
        private const string UserQueryItemAlias = "CurrentUser";
        private const string ItemQueryItemAlias = "CurrentItem";
        private const string UserTableAlias = "user";
        private const string ItemTableAlias = "item";

        private readonly InnovatorDatabase _database;
        private readonly IQueryItemToItemTypeConverter _queryItemToItemTypeConverter;
        private readonly IXProperties _xProperties;
        private readonly DbParameterReplacer _parameterReplacer;

        public CurrentUserIsMemberOfItemPropertyCodeGenerator(InnovatorDatabase database,
            IQueryItemToItemTypeConverter queryItemToItemTypeConverter, IXProperties xProperties)
        {
            _database = database;
            _queryItemToItemTypeConverter = queryItemToItemTypeConverter;
            _xProperties = xProperties;
            // One replacer is built per generator and reused for every join it rewrites.
            _parameterReplacer = new DbParameterReplacer(database);
        }

        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            var property = (Property)expression.Parameters.Single();
            var propertyInfo = ConvertToPropertyInfo(property);
            // The data source is compared as an exact string against the Identity item type id.
            if (propertyInfo.DataSource != IdentityItemTypeId)
            {
                throw new InvalidOperationException(
                    FormattableString.Invariant(
                        $"{Definition} parameter must be of type Item with Identity Data Source."));
            }

            var propertyIdentifier = GetPropertyIdentifier(property, context);
            return FormattableString.Invariant(
                $@"EXISTS(SELECT * FROM (SELECT CHARINDEX({propertyIdentifier} COLLATE Latin1_General_BIN2, @identity_list) AS ci) sci WHERE sci.ci > 0)");
        }

        private PropertyInfo ConvertToPropertyInfo(Property property)
        {
            var itemTypeId = property.QueryItemProperty.QueryItem.ItemTypeId;
            var propertyName = property.QueryItemProperty.Name;
            return _xProperties.GetPropertyInfoForItemType(itemTypeId, propertyName);
        }
        
        /// <summary>
        /// Maps the two known query aliases to SQL table aliases, the same pair
        /// CurrentEntityTypeGetter accepts; any other alias throws.
        /// </summary>
        private static string GetTableAlias(QueryItem queryItem)
        {
            if (UserQueryItemAlias.Equals(queryItem.Alias, StringComparison.Ordinal))
            {
                return UserTableAlias;
            }

            if (ItemQueryItemAlias.Equals(queryItem.Alias, StringComparison.Ordinal))
            {
                return ItemTableAlias;
            }

            throw new InvalidOperationException(
                FormattableString.Invariant($"Unknown alias: {queryItem.Alias}"));
        }
        
        private string GetPropertyIdentifier(Property property, MethodGeneratorContext context)
        {
            var propertyInfo = ConvertToPropertyInfo(property);
            var queryItem = property.QueryItemProperty.QueryItem;
            var itemTypeInfo = _queryItemToItemTypeConverter.ConvertToItemTypeInfo(queryItem.Alias, queryItem.ItemTypeId, context);

            string tableObjectName;
            var tableAlias = GetTableAlias(property.QueryItemProperty.QueryItem);

            // An allowed XProperty is read from a joined values table, so the identifier uses that
            // table's alias instead of the base table.
            if (propertyInfo is AllowedXProperty)
            {
                var sqlQueryBuilder = propertyInfo.GetSqlQueryBuilderInstance();
                tableObjectName = _database.QuoteName(sqlQueryBuilder.GetForeignTableAlias(tableAlias));
                // The DumbQueryDataInfo gathers the join statements and command parameters that
                // AddJoinForXPropertyValuesTable produces for the user or item alias.
                var dumbQueryDataInfo = new DumbQueryDataInfo(itemTypeInfo);
                sqlQueryBuilder.AddJoinForXPropertyValuesTable(tableAlias, dumbQueryDataInfo, true,
                    _database);
                var parameters = dumbQueryDataInfo.DbCommandParameters;
                // JoinStatements is merged with UnionWith, so the same join requested by several
                // calls is added once.
                context.JoinStatements.UnionWith(dumbQueryDataInfo.JoinStatements
                    .Select(s => _parameterReplacer.Replace(s, parameters, propertyInfo)));
            }
            else
            {
                // An ordinary property is a column of the aliased table itself; for example, alias
                // item and a property name give the quoted item name and quoted column name joined
                // by a dot.
                tableObjectName = _database.QuoteName(tableAlias);
            }
            
            string columnObjectName = _database.QuoteName(propertyInfo.Name);

            return FormattableString.Invariant($"{tableObjectName}.{columnObjectName}");
        }
    }
}
