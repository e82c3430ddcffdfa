/*
 * Builds a SQL EXISTS predicate that is true when two MacPolicy collection attributes share at
 * least one value. For each Property argument it finds the item attribute in the permissions cache
 * and resolves the owning item type through the query-item converter. It then generates the
 * attribute's SELECT with ItemAttributeSqlGenerator and takes the column name from the attribute
 * definition declared on that item type. Generate inner-joins the two SELECTs on those columns.
 */
using System;
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CollectionOverlapsMethodCodeGenerator : IMethodCodeGenerator
    {
        private readonly ItemAttributeSqlGenerator _itemAttributeSqlGenerator;
        private readonly ICachePermissions _cachePermissions;
        private readonly IQueryItemToItemTypeConverter _queryItemToItemTypeConverter;

        public static MethodDefinition StringCollectionDefinition { get; } = new(@"MacPolicy.Collection.Overlaps",
            CollectionType.String, CollectionType.String);

        public static MethodDefinition IntegerCollectionDefinition { get; } = new(@"MacPolicy.Collection.Overlaps",
            CollectionType.Integer, CollectionType.Integer);
        
        public static MethodDefinition BooleanCollectionDefinition { get; } = new(@"MacPolicy.Collection.Overlaps",
            CollectionType.Boolean, CollectionType.Boolean);

        public static MethodDefinition ItemCollectionDefinition { get; } = new(@"MacPolicy.Collection.Overlaps",
            CollectionType.Item, CollectionType.Item);

        public static MethodDefinition ListCollectionDefinition { get; } = new(@"MacPolicy.Collection.Overlaps",
            CollectionType.List, CollectionType.List);

        public CollectionOverlapsMethodCodeGenerator(ItemAttributeSqlGenerator itemAttributeSqlGenerator, ICachePermissions cachePermissions,
            IQueryItemToItemTypeConverter queryItemToItemTypeConverter)
        {
            _itemAttributeSqlGenerator = itemAttributeSqlGenerator;
            _cachePermissions = cachePermissions;
            _queryItemToItemTypeConverter = queryItemToItemTypeConverter;
        }

        private (string sqlCode, string propertyName) GetAttributeSqlCodeWithPropertyName(Property attribute, 
            MethodGeneratorContext context)
        {
            var queryItemProperty = attribute.QueryItemProperty;
            var itemAttributeInfo = _cachePermissions.GetItemAttributeByName(queryItemProperty.Name);
            var queryItem = queryItemProperty.QueryItem;
            var itemTypeInfo = _queryItemToItemTypeConverter.ConvertToItemTypeInfo(queryItem.Alias, queryItem.ItemTypeId, context);
            var entityType = CurrentEntityTypeGetter.GetEntityType(queryItemProperty.QueryItem.Alias);
            // First throws InvalidOperationException when no definition of the attribute is
            // declared on the resolved item type; ids are matched with the module's GUID comparer.
            var attributeDef = itemAttributeInfo.AttributeDefinitions.First(d =>
                GuidModuleInternal.EqualityComparer.Equals(d.DefinedOnItemTypeId, itemTypeInfo.Id));
            var sqlCode = _itemAttributeSqlGenerator.Generate(itemAttributeInfo, itemTypeInfo, entityType);
            // The column name passes through GetSafeDbObjectName because it is spliced straight
            // into the ON clause below.
            return (sqlCode, SqlQueryHelper.GetSafeDbObjectName(attributeDef.PropertyName));
        }

        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            // Both parameters must be Property expressions; the first becomes derived table arg1
            // and the second arg2.
            var (sqlCode1, propertyName1) = GetAttributeSqlCodeWithPropertyName((Property)expression.Parameters[0],
                context);
            var (sqlCode2, propertyName2) = GetAttributeSqlCodeWithPropertyName((Property)expression.Parameters[1],
                context);
            
            // For definitions naming columns A and B, the join reads ON arg1.A = arg2.B once the
            // names have passed through GetSafeDbObjectName, and EXISTS holds if any row pairs up.
            return FormattableString.Invariant(@$"EXISTS(
    SELECT 1 FROM
    ({sqlCode1}) arg1
    INNER JOIN
    ({sqlCode2}) arg2
    ON arg1.{propertyName1} = arg2.{propertyName2}
)");
        }
    }
}
