/*
 * Turns a stored condition into SQL for one item type. The condition is parsed first. One visitor
 * walk then records whether the tree holds a NOT expression, and a second walk by the SQL
 * generator, which receives that flag, builds the result. A missing condition, an unparsable one
 * or one with any parse error yields the "1 = 1" predicate with an empty set instead.
 */
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacConditionCompiler : IMacConditionCompiler
    {
        private readonly MacConditionParser _parser;
        private readonly InnovatorDatabase _database;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly IXProperties _xProperties;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> _findEnvironmentAttributeByName;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly IErrorLookup _errorLookup;
        private readonly Innovator _innovator;
        private readonly ICorporateTimeZoneProvider _corporateTimeZoneProvider;
        private readonly IQueryItemToItemTypeConverter _queryItemToItemTypeConverter;

        private const string TrueCondition = "1 = 1"; //TRUE

        public MacConditionCompiler(MacConditionParser parser, InnovatorDatabase database, ICacheItemType cacheItemType,
            ICacheProperties cacheProperties, ICachePermissions cachePermissions, ICacheIdentity cacheIdentity,
            IErrorLookup errorLookup, IXProperties xProperties, ICacheXProperties cacheXProperties, Innovator innovator,
            ICorporateTimeZoneProvider corporateTimeZoneProvider, IQueryItemToItemTypeConverter queryItemToItemTypeConverter)
        {
            _parser = parser;
            _database = database;
            _cacheItemType = cacheItemType;
            _cacheProperties = cacheProperties;
            _cachePermissions = cachePermissions;
            _xProperties = xProperties;
            _cacheXProperties = cacheXProperties;
            _innovator = innovator;
            _corporateTimeZoneProvider = corporateTimeZoneProvider;
            // The environment attribute lookup is built here from the permission cache and error
            // lookup rather than injected, and every Compile call shares it.
            _findEnvironmentAttributeByName = new FindEnvironmentAttributeByNameQuery(cachePermissions, errorLookup);
            _cacheIdentity = cacheIdentity;
            _errorLookup = errorLookup;
            _queryItemToItemTypeConverter = queryItemToItemTypeConverter;
        }

        public GetItemVisitorResult Compile(MacCondition condition, ItemTypeInfo itemTypeInfo)
        {
            // A null condition and a condition with empty text both return before any parsing is
            // done.
            if(string.IsNullOrEmpty(condition?.Condition))
            {
                return new GetItemVisitorResult(new HashSet<string>(), TrueCondition);
            }

            var expression = _parser.Parse(condition, out var errors);

            // Parse can return a tree together with errors; any error discards the tree, so the
            // caller gets the same result as for no condition at all.
            if(expression is null || errors.Any())
            {
                return new GetItemVisitorResult(new HashSet<string>(), TrueCondition);
            }

            // This walk must run before the generator is constructed, because its
            // ContainsNotExpression result is one of the generator's constructor arguments.
            var containsNotExpressionInPolicyVisitor = new ContainsNotExpressionInPolicyVisitor();
            expression.Accept(containsNotExpressionInPolicyVisitor);
            // The generator also reuses the QueryDefinitionParser instance held by the injected
            // parser, together with the item type being compiled for.
            var expressionVisitor = new GetItemSqlGeneratorVisitor(_database, _cacheItemType, _cacheProperties, _xProperties, _cacheXProperties, _cacheIdentity, _errorLookup, _findEnvironmentAttributeByName, itemTypeInfo,
                containsNotExpressionInPolicyVisitor.ContainsNotExpression, _cachePermissions, _parser.Parser, _innovator, _corporateTimeZoneProvider, _queryItemToItemTypeConverter);
            expression.Accept(expressionVisitor);

            // ToSql reads what the generator gathered during Accept, so it is only meaningful
            // after the walk above.
            return expressionVisitor.ToSql();
        }
    }
}
