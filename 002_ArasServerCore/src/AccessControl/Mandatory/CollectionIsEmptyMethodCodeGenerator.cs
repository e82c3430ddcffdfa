/*
 * Turns a MacPolicy Collection.IsEmpty call into a SQL NOT EXISTS predicate. Generate takes the
 * single Property argument and looks up its item attribute by name in the permissions cache. It
 * resolves the item type for the CurrentItem or CurrentUser query item and hands both to
 * ItemAttributeSqlGenerator. The resulting SELECT is wrapped in NOT EXISTS, so the predicate is
 * true when that SELECT yields no rows.
 */
using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CollectionIsEmptyMethodCodeGenerator : IMethodCodeGenerator
    {
        private readonly ICachePermissions _permissionsCache;
        private readonly ItemAttributeSqlGenerator _itemAttributeSqlGenerator;
        private readonly ICacheItemType _itemTypeCache;

        /// <summary>
        /// Five definitions share one method name and differ only in the element type, so one
        /// generator serves string, integer, list, boolean and item collections.
        /// </summary>
        public static MethodDefinition StringCollection { get; } =
            new(@"MacPolicy.Collection.IsEmpty", CollectionType.String);

        public static MethodDefinition IntegerCollectionConstant { get; } =
            new(@"MacPolicy.Collection.IsEmpty", CollectionType.Integer);

        public static MethodDefinition ListCollectionConstant { get; } =
            new(@"MacPolicy.Collection.IsEmpty", CollectionType.List);

        public static MethodDefinition BooleanCollectionConstant { get; } =
            new(@"MacPolicy.Collection.IsEmpty", CollectionType.Boolean);

        public static MethodDefinition ItemCollectionConstant { get; } =
            new(@"MacPolicy.Collection.IsEmpty", CollectionType.Item);

        public CollectionIsEmptyMethodCodeGenerator(ICachePermissions permissionsCache, ICacheItemType itemTypeCache,
            ItemAttributeSqlGenerator itemAttributeSqlGenerator)
        {
            _permissionsCache = permissionsCache;
            _itemAttributeSqlGenerator = itemAttributeSqlGenerator;
            _itemTypeCache = itemTypeCache;
        }

        public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
        {
            // The cast requires the first parameter to be a Property; any other expression kind
            // throws InvalidCastException.
            var collection = (Property) expression.Parameters[0];
            var sqlSelectClause = GetItemAttributeSqlClause(collection, context);
            return FormattableString.Invariant($"NOT EXISTS({sqlSelectClause})");
        }

        private string GetItemAttributeSqlClause(Property collection, MethodGeneratorContext context)
        {
            var attribute = _permissionsCache.GetItemAttributeByName(collection.QueryItemProperty.Name);
            var queryItem = collection.QueryItemProperty.QueryItem;
            var itemType = ConvertToItemTypeInfo(queryItem, context);
            // The entity type is derived again from the alias because ItemAttributeSqlGenerator
            // needs it alongside the item type.
            var entityType = CurrentEntityTypeGetter.GetEntityType(queryItem.Alias);
            return _itemAttributeSqlGenerator.Generate(attribute, itemType, entityType);
        }

        /// <summary>
        /// CurrentItem reuses the item type already in the context, while CurrentUser loads the
        /// type from the item type cache by the query item's ItemTypeId. GetEntityType already
        /// throws for any other alias, so the ArgumentOutOfRangeException arm is only a guard.
        /// </summary>
        private ItemTypeInfo ConvertToItemTypeInfo(QueryItem queryItem, MethodGeneratorContext context)
        {
            var entityType = CurrentEntityTypeGetter.GetEntityType(queryItem.Alias);
            return entityType switch {
                CurrentEntityType.CurrentItem => context.ItemTypeInfo,
                CurrentEntityType.CurrentUser => _itemTypeCache.GetItemType(CriteriaType.Id, queryItem.ItemTypeId),
                _ => throw new ArgumentOutOfRangeException(nameof(entityType)),
            };
        }
    }
}
