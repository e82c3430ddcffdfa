/*
 * Specialises the base XClass classification generator for the current item. The call target's
 * item type comes straight from the generator context, and the SQL addresses the row through the
 * item table alias and its id column.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class CurrentItemIsClassifiedByXClassMethodCodeGenerator : IsClassifiedByXClassMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentItem.IsClassifiedByXClass", ConstantType.Instance);

        protected override string TargetTableAlias { get; } = "item";
        protected override string TargetItemIdSqlClause { get; } = "item.id";

        public CurrentItemIsClassifiedByXClassMethodCodeGenerator(ICacheItemType itemTypeCache,
            ICacheXProperties cacheXProperties) : base(itemTypeCache, cacheXProperties)
        {
        }

        protected override ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context)
        {
            return context.ItemTypeInfo;
        }
    }
}
