/*
 * Specialises the base XProperty definition check for the current item. It takes the target item
 * type from the generator context and points the base class's SQL at the item table alias. The
 * extra constructor dependencies pass straight to the base.
 */
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class CurrentItemIsXPropertyDefinedMethodCodeGenerator : IsXPropertyDefinedMethodCodeGenerator
    {
        public static MethodDefinition Definition { get; } =
            new(@"MacPolicy.CurrentItem.IsXPropertyDefined", ConstantType.Instance);

        protected override string TargetTableAlias { get; } = "item";
        
        public CurrentItemIsXPropertyDefinedMethodCodeGenerator(IXProperties xProperties, InnovatorDatabase database,
            IErrorLookup errorLookup) : base(xProperties, database, errorLookup)
        {
        }
        
        protected override ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context)
        {
            return context.ItemTypeInfo;
        }
    }
}
