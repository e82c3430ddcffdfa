/*
 * Factory that holds the services a MacCsharpExpressionVisitor needs and builds a new visitor for
 * the given item type on each Create call. The six injected services are stored once and handed
 * unchanged to every visitor, so all visitors from one creator share them and only the
 * ItemTypeInfo differs.
 */
#nullable enable

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacCsharpExpressionVisitorCreator : IMacCsharpExpressionVisitorCreator
    {
        private readonly IXProperties _xProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly ICacheItemType _cacheItemType;
        private readonly CSharpExpressions.IXPropertyExpressionHandler _xPropertyExpressionHandler;
        private readonly CSharpExpressions.IExpressionTypeConverter _expressionTypeConverter;
        private readonly CSharpExpressions.ICSharpMethodCallExpressionGenerator _cSharpMethodGenerator;

        public MacCsharpExpressionVisitorCreator(IXProperties xProperties, ICachePermissions cachePermissions, ICacheItemType cacheItemType, CSharpExpressions.IXPropertyExpressionHandler xPropertyExpressionHandler, CSharpExpressions.IExpressionTypeConverter expressionTypeConverter, CSharpExpressions.ICSharpMethodCallExpressionGenerator cSharpMethodGenerator)
        {
            _xProperties = xProperties;
            _cachePermissions = cachePermissions;
            _cacheItemType = cacheItemType;
            _xPropertyExpressionHandler = xPropertyExpressionHandler;
            _expressionTypeConverter = expressionTypeConverter;
            _cSharpMethodGenerator = cSharpMethodGenerator;
        }

        /// <summary>
        /// Returns a fresh visitor on every call; nothing is cached, so a caller wanting reuse for
        /// the same item type must keep the instance itself.
        /// </summary>
        public MacCsharpExpressionVisitor Create(ItemTypeInfo itemTypeInfo)
        {
            return new MacCsharpExpressionVisitor(_xProperties, _cachePermissions, _cacheItemType, itemTypeInfo, _xPropertyExpressionHandler, _expressionTypeConverter, _cSharpMethodGenerator);
        }
    }
}
