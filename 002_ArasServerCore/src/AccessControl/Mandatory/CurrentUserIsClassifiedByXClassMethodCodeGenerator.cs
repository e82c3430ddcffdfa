/*
 * Specialises the XClass classification generator for the signed-in user. The target item type is
 * always fetched from the item type cache by UserItemTypeId, the table alias is user, and the
 * target id is the @cur_user_id SQL parameter rather than a column.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class CurrentUserIsClassifiedByXClassMethodCodeGenerator : IsClassifiedByXClassMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentUser.IsClassifiedByXClass", ConstantType.Instance);

        private const string UserItemTypeId = "45E899CD2859442982EB22BB2DF683E5";

        private readonly ICacheItemType _itemTypeCache;

        protected override string TargetTableAlias { get; } = "user";
        protected override string TargetItemIdSqlClause { get; } = "@cur_user_id";
        
        public CurrentUserIsClassifiedByXClassMethodCodeGenerator(ICacheItemType itemTypeCache,
            ICacheXProperties cacheXProperties) : base(itemTypeCache, cacheXProperties)
        {
            _itemTypeCache = itemTypeCache;
        }

        protected override ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context)
        {
            return _itemTypeCache.GetItemType(CriteriaType.Id, UserItemTypeId);
        }
    }
}
