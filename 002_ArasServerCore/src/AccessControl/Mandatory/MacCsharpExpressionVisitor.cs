using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Visitor that is to turn a policy condition into a C# expression for an item type, made by
    /// <see cref="MacCsharpExpressionVisitorCreator"/>. The lambdas collector that runs it is not
    /// among the parts, so it visits nothing yet: only what its creator calls is here.
    /// </summary>
    internal sealed class MacCsharpExpressionVisitor : ExpressionVisitorEmpty
    {
        private readonly IXProperties _xProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly ICacheItemType _cacheItemType;
        private readonly ItemTypeInfo _itemTypeInfo;
        private readonly CSharpExpressions.IXPropertyExpressionHandler _xPropertyExpressionHandler;
        private readonly CSharpExpressions.IExpressionTypeConverter _expressionTypeConverter;
        private readonly CSharpExpressions.ICSharpMethodCallExpressionGenerator _cSharpMethodGenerator;

        public MacCsharpExpressionVisitor(IXProperties xProperties, ICachePermissions cachePermissions, ICacheItemType cacheItemType, ItemTypeInfo itemTypeInfo,
            CSharpExpressions.IXPropertyExpressionHandler xPropertyExpressionHandler, CSharpExpressions.IExpressionTypeConverter expressionTypeConverter,
            CSharpExpressions.ICSharpMethodCallExpressionGenerator cSharpMethodGenerator)
        {
            _xProperties = xProperties;
            _cachePermissions = cachePermissions;
            _cacheItemType = cacheItemType;
            _itemTypeInfo = itemTypeInfo;
            _xPropertyExpressionHandler = xPropertyExpressionHandler;
            _expressionTypeConverter = expressionTypeConverter;
            _cSharpMethodGenerator = cSharpMethodGenerator;
        }
    }
}
