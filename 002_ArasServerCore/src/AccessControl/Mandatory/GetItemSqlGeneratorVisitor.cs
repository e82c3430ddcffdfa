/*
 * Walks a parsed policy condition in post-order and builds an SQL predicate on a stack of
 * operands. Leaves (constants and properties) push themselves unrendered. Each operator pops its
 * operands, renders them and pushes the combined SQL text. A constant is cast to the data type of
 * the value it is compared with. A constant that names an environment attribute becomes a column
 * of the attribute table. A property becomes a quoted column, and an xProperty also adds its join
 * to the MethodGeneratorContext shared with the method generators. ToSql reads the top operand
 * together with the collected joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Turns a parsed policy condition into the SQL predicate of the mandatory access part of a
    /// secured query, over the tables the calculating template names: "item" (the current item),
    /// [user] (the current user) and [attribute] (the environment attributes). Operands are
    /// visited before the node that holds them, so each node takes its operands from a stack.
    /// Method calls go to the code generators named after them; the joins they and the xProperty
    /// columns need are gathered in the result.
    /// </summary>
    internal sealed class GetItemSqlGeneratorVisitor : ExpressionVisitorEmpty
    {
        /// <summary>
        /// The user and item aliases are written through QuoteName; the attribute alias is written
        /// into the SQL as is.
        /// </summary>
        private const string UserTableAlias = "user";
        private const string ItemTableAlias = "item";
        private const string EnvironmentAttributeTableAlias = "attribute";

        private readonly InnovatorDatabase _database;
        private readonly ICacheItemType _cacheItemType;
        private readonly IXProperties _xProperties;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly ICacheIdentity _cacheIdentity;
        private readonly IErrorLookup _errorLookup;
        private readonly IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> _findEnvironmentAttributeByName;
        private readonly ICachePermissions _cachePermissions;
        private readonly IQueryItemToItemTypeConverter _queryItemToItemTypeConverter;
        private readonly ItemAttributeSqlGenerator _itemAttributeSqlGenerator;
        private readonly DbParameterReplacer _parameterReplacer;
        private readonly MethodGeneratorContext _context;
        /// <summary>
        /// Every visit pushes exactly one operand, and an operator first pops its operands. After a
        /// complete walk, the root's SQL is therefore on top.
        /// </summary>
        private readonly Stack<Operand> _operands = new Stack<Operand>();

        public GetItemSqlGeneratorVisitor(InnovatorDatabase database, ICacheItemType cacheItemType, ICacheProperties cacheProperties,
            IXProperties xProperties, ICacheXProperties cacheXProperties, ICacheIdentity cacheIdentity, IErrorLookup errorLookup,
            IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo> findEnvironmentAttributeByName, ItemTypeInfo itemTypeInfo,
            bool containsNotExpression, ICachePermissions cachePermissions, QueryDefinitionParser parser, Innovator innovator,
            ICorporateTimeZoneProvider corporateTimeZoneProvider, IQueryItemToItemTypeConverter queryItemToItemTypeConverter)
        {
            _database = database;
            _cacheItemType = cacheItemType;
            _xProperties = xProperties;
            _cacheXProperties = cacheXProperties;
            _cacheIdentity = cacheIdentity;
            _errorLookup = errorLookup;
            _findEnvironmentAttributeByName = findEnvironmentAttributeByName;
            _cachePermissions = cachePermissions;
            _queryItemToItemTypeConverter = queryItemToItemTypeConverter;
            // A single attribute SQL generator is shared by all the collection method generators
            // this visitor creates.
            _itemAttributeSqlGenerator = new ItemAttributeSqlGenerator(new DerivedRelationshipSqlGenerator(cacheItemType, cacheProperties, errorLookup), innovator, parser);
            // Used when copying xProperty joins, to substitute the command parameters those joins
            // were built with.
            _parameterReplacer = new DbParameterReplacer(database);
            // The join set starts empty and is shared with every generator through _context; as a
            // HashSet, a join added twice appears once. The containsNotExpression flag is carried
            // to the generators in the same context.
            _context = new MethodGeneratorContext(new HashSet<string>(), itemTypeInfo, containsNotExpression);
        }

        /// <summary>
        /// The predicate of the visited condition with the joins it needs.
        /// </summary>
        public GetItemVisitorResult ToSql()
        {
            // Peek leaves the result on the stack, so ToSql can be called again. With nothing
            // visited, Stack.Peek throws InvalidOperationException.
            return new GetItemVisitorResult(_context.JoinStatements, _operands.Peek().Sql);
        }

        public override void Visit(Constant constant)
        {
            // The operand's Sql stays null until an operator renders it through GetValueSql.
            _operands.Push(new Operand(constant, null));
        }

        /// <summary>
        /// A property becomes SQL only where a comparison reads it; as an argument of a method call
        /// it is read by the method's code generator.
        /// </summary>
        public override void Visit(Property property)
        {
            _operands.Push(new Operand(property, null));
        }

        public override void Visit(EqualExpression expression)
        {
            // The operand order and the constant typing are handled in HandleComparing.
            HandleComparing("=");
        }

        public override void Visit(NotEqualExpression expression)
        {
            HandleComparing("<>");
        }

        public override void Visit(GreaterExpression expression)
        {
            HandleComparing(">");
        }

        public override void Visit(GreaterOrEqualExpression expression)
        {
            HandleComparing(">=");
        }

        public override void Visit(LessExpression expression)
        {
            HandleComparing("<");
        }

        public override void Visit(LessOrEqualExpression expression)
        {
            HandleComparing("<=");
        }

        /// <summary>
        /// In the pattern '*' stands for any text and '_' is itself; the pattern is rewritten in
        /// the SQL, so it works for a column as well as for a constant.
        /// </summary>
        public override void Visit(LikeExpression expression)
        {
            // The pattern was pushed last, so it is popped first. Backslashes are doubled before *
            // becomes % and _ becomes \_, so a backslash in the pattern stays literal. Example:
            // a_b* becomes a\_b%, which matches a_bxyz but not aXbxyz.
            var pattern = GetValueSql(_operands.Pop(), InnovatorDataType.string_);
            var value = GetValueSql(_operands.Pop(), InnovatorDataType.string_);
            PushSql(FormattableString.Invariant(
                $"{value} LIKE REPLACE(REPLACE(REPLACE({pattern}, N'\\', N'\\\\'), N'*', N'%'), N'_', N'\\_') ESCAPE N'\\'"));
        }

        public override void Visit(NullExpression expression)
        {
            // A constant operand is cast as a string; a property is rendered as its column.
            PushSql(GetValueSql(_operands.Pop(), InnovatorDataType.string_) + " IS NULL");
        }

        public override void Visit(NotExpression expression)
        {
            // The operand is already-rendered SQL; the parentheses keep a compound operand negated
            // as a whole.
            PushSql("NOT (" + _operands.Pop().Sql + ")");
        }

        public override void Visit(AndExpression expression)
        {
            HandleGroupExpression(expression, " AND ");
        }

        public override void Visit(OrExpression expression)
        {
            HandleGroupExpression(expression, " OR ");
        }

        public override void Visit(TrueExpression expression)
        {
            // These fixed predicates stand in for literal true and false, so they combine with
            // AND, OR and NOT like any other condition.
            PushSql("1 = 1");
        }

        public override void Visit(FalseExpression expression)
        {
            PushSql("1 = 0");
        }

        public override void Visit(MethodCallExpression expression)
        {
            // The parameters were pushed before this node, so popping them keeps the stack
            // aligned. The generator reads the parameters from the call itself, not from the
            // stack.
            for (var i = 0; i < expression.Parameters.Count; i++)
            {
                _operands.Pop();
            }

            PushSql("(" + GetMethodCodeGenerator(expression).Generate(expression, _context) + ")");
        }

        public override void Visit(InExpression expression)
        {
            // These node kinds cannot be turned into policy SQL; throwing stops the whole
            // translation.
            throw new NotSupportedException(nameof(InExpression));
        }

        public override void Visit(Count value)
        {
            throw new NotSupportedException(nameof(Count));
        }

        public override void Visit(ExistsExpression expression)
        {
            throw new NotSupportedException(nameof(ExistsExpression));
        }

        public override void Visit(Variable value)
        {
            throw new NotSupportedException(nameof(Variable));
        }

        public override void Visit(Any value)
        {
            throw new NotSupportedException(nameof(Any));
        }

        public override void Visit(All value)
        {
            throw new NotSupportedException(nameof(All));
        }

        /// <summary>
        /// String.Contains has no generator of its own: it is true when the second text is found
        /// in the first.
        /// </summary>
        private IMethodCodeGenerator GetMethodCodeGenerator(MethodCallExpression expression)
        {
            var methodName = (string)expression.MethodName;
            switch (methodName)
            {
                case IdentifierNames.CurrentUserIsMemberOf:
                    // Single() throws unless exactly one argument is given. A constant identity is
                    // resolved through the identity cache, while a property argument gets a
                    // generator that reads the identity from a column.
                    return expression.Parameters.Single() is Constant
                        ? new CurrentUserIsMemberOfConstantCodeGenerator(_cacheIdentity, _errorLookup)
                        : new CurrentUserIsMemberOfItemPropertyCodeGenerator(_database, _queryItemToItemTypeConverter, _xProperties);
                case IdentifierNames.CollectionIsEmpty:
                    return new CollectionIsEmptyMethodCodeGenerator(_cachePermissions, _cacheItemType, _itemAttributeSqlGenerator);
                case IdentifierNames.CollectionOverlaps:
                    return new CollectionOverlapsMethodCodeGenerator(_itemAttributeSqlGenerator, _cachePermissions, _queryItemToItemTypeConverter);
                case IdentifierNames.CollectionContains:
                    return new CollectionContainsMethodCodeGenerator(_cachePermissions, _cacheItemType, _xProperties, _itemAttributeSqlGenerator, _database);
                case IdentifierNames.CurrentItemHasUserVisibility:
                    return new CurrentItemHasUserVisibilityPolicyAccessCodeGenerator();
                case IdentifierNames.CurrentItemIsClassifiedByXClass:
                    return new CurrentItemIsClassifiedByXClassMethodCodeGenerator(_cacheItemType, _cacheXProperties);
                case IdentifierNames.CurrentUserIsClassifiedByXClass:
                    return new CurrentUserIsClassifiedByXClassMethodCodeGenerator(_cacheItemType, _cacheXProperties);
                case IdentifierNames.CurrentItemIsXPropertyDefined:
                    return new CurrentItemIsXPropertyDefinedMethodCodeGenerator(_xProperties, _database, _errorLookup);
                case IdentifierNames.CurrentUserIsXPropertyDefined:
                    return new CurrentUserIsXPropertyDefinedMethodCodeGenerator(_cacheItemType, _xProperties, _database, _errorLookup);
                case IdentifierNames.StringContains:
                    // The visitor itself is passed in so the nested generator can use the
                    // visitor's private GetValueSql.
                    return new StringContainsCodeGenerator(this);
                default:
                    throw new NotSupportedException(methodName);
            }
        }

        /// <summary>
        /// A constant compared with a property or an environment attribute is cast to that one's
        /// type; two plain constants compare as strings.
        /// </summary>
        private void HandleComparing(string comparison)
        {
            // The second operand was pushed last, so it is popped first. Each side is rendered
            // with the other side's data type. Example: for integer property generation = constant
            // 3, the constant goes through sqlCast as integer_, and the property becomes its
            // quoted column. Two plain constants both cast as string_.
            var second = _operands.Pop();
            var first = _operands.Pop();
            var firstSql = GetValueSql(first, GetDataType(second));
            var secondSql = GetValueSql(second, GetDataType(first));
            PushSql(FormattableString.Invariant($"{firstSql} {comparison} {secondSql}"));
        }

        private void HandleGroupExpression(GroupExpression groupExpression, string separator)
        {
            // The array is filled from its end, because the stack returns operands in reverse.
            // Example: A AND B AND C pushes A, B and C, then pops C into slot 2, B into 1 and A
            // into 0, giving (A AND B AND C).
            var operands = new string[groupExpression.Expressions.Count];
            for (var i = operands.Length - 1; i >= 0; i--)
            {
                operands[i] = _operands.Pop().Sql;
            }

            PushSql("(" + string.Join(separator, operands) + ")");
        }

        private void PushSql(string sql)
        {
            _operands.Push(new Operand(null, sql));
        }

        private InnovatorDataType GetDataType(Operand operand)
        {
            // Operands that were already rendered, and plain constants, count as string_.
            return operand.Source switch
            {
                Property property => GetPropertyInfo(property).DataType,
                Constant constant when IsEnvironmentAttribute(constant) => GetEnvironmentAttribute(constant).Type,
                _ => InnovatorDataType.string_
            };
        }

        private string GetValueSql(Operand operand, InnovatorDataType constantType)
        {
            // The environment-attribute case must come before the plain-constant case, because
            // both match Constant. An attribute name passes through GetSafeDbObjectName; any other
            // constant goes through sqlCast with the given type; a rendered operand returns its
            // SQL.
            return operand.Source switch
            {
                Constant constant when IsEnvironmentAttribute(constant) =>
                    FormattableString.Invariant($"{EnvironmentAttributeTableAlias}.{SqlQueryHelper.GetSafeDbObjectName(GetEnvironmentAttribute(constant).Name)}"),
                Constant constant => _database.sqlCast(constant.Value, constantType),
                Property property => GetPropertyIdentifier(property),
                _ => operand.Sql
            };
        }

        /// <summary>
        /// An xProperty is read from its values table, whose join goes to the result; a property of
        /// the item type from the item or the user table. An item attribute is a collection and is
        /// read only by the collection methods.
        /// </summary>
        private string GetPropertyIdentifier(Property property)
        {
            var propertyInfo = GetPropertyInfo(property);
            var queryItem = property.QueryItemProperty.QueryItem;
            // Only a query item whose alias maps to the current user reads from the user table;
            // every other query item reads from the item table.
            var tableAlias = CurrentEntityTypeGetter.GetEntityType(queryItem.Alias) == CurrentEntityType.CurrentUser ? UserTableAlias : ItemTableAlias;
            string tableName;
            if (propertyInfo is AllowedXProperty)
            {
                // The property's query builder adds the xProperty values join onto a throwaway
                // DumbQueryDataInfo for this item type.
                var itemType = _queryItemToItemTypeConverter.ConvertToItemTypeInfo(queryItem.Alias, queryItem.ItemTypeId, _context);
                var dumbQueryDataInfo = new DumbQueryDataInfo(itemType);
                propertyInfo.GetSqlQueryBuilderInstance().AddJoinForXPropertyValuesTable(tableAlias, dumbQueryDataInfo, true, _database);
                var parameters = dumbQueryDataInfo.DbCommandParameters;
                // The collected joins are copied into the shared set with their command parameters
                // substituted, since this predicate is built as text. The column is then read from
                // the join's foreign alias.
                _context.JoinStatements.UnionWith(dumbQueryDataInfo.JoinStatements.Select(s => _parameterReplacer.Replace(s, parameters, propertyInfo)));
                tableName = _database.QuoteName(propertyInfo.GetSqlQueryBuilderInstance().GetForeignTableAlias(tableAlias));
            }
            else
            {
                tableName = _database.QuoteName(tableAlias);
            }

            // For a plain property named state on the item, this yields QuoteName("item") + "." +
            // QuoteName("state").
            return FormattableString.Invariant($"{tableName}.{_database.QuoteName(propertyInfo.Name)}");
        }

        private PropertyInfo GetPropertyInfo(Property property)
        {
            var name = property.QueryItemProperty.Name;
            // The property is looked up by the query item's type id and name. A null result, as
            // for an item attribute, throws NotSupportedException.
            return _xProperties.GetPropertyInfoForItemType(property.QueryItemProperty.QueryItem.ItemTypeId, name)
                ?? throw new NotSupportedException(FormattableString.Invariant($"{name} is not a property; item attributes are read by the collection methods only."));
        }

        private static bool IsEnvironmentAttribute(Constant constant)
        {
            // Whether a constant is an environment attribute is decided only from its raw text.
            return EnvironmentAttributeInfo.IsValidName(constant.RawValue);
        }

        private EnvironmentAttributeInfo GetEnvironmentAttribute(Constant constant)
        {
            // The raw value's first character is dropped before the name lookup.
            return _findEnvironmentAttributeByName.Ask(new FindEnvironmentAttributeByNameContext(constant.RawValue.Substring(1)));
        }

        /// <summary>
        /// An operand on the stack: the condition value it stands for, or the SQL of a condition
        /// already made.
        /// </summary>
        private sealed class Operand
        {
            /// <summary>
            /// The visitor sets Source only for leaves and Sql only for rendered nodes, never both.
            /// </summary>
            public Operand(Value source, string sql)
            {
                Source = source;
                Sql = sql;
            }

            public Value Source { get; }

            public string Sql { get; }
        }

        /// <summary>
        /// MacPolicy.String.Contains(value, part): true when part is found in value; a missing
        /// value or part gives unknown, as CHARINDEX of NULL does.
        /// </summary>
        private sealed class StringContainsCodeGenerator : IMethodCodeGenerator
        {
            private readonly GetItemSqlGeneratorVisitor _visitor;

            public StringContainsCodeGenerator(GetItemSqlGeneratorVisitor visitor)
            {
                _visitor = visitor;
            }

            public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
            {
                // The parameters come from the call, because the visitor already popped their
                // operands. Each is rendered as a string-typed value, so a property becomes its
                // column and an environment attribute its attribute column. CHARINDEX gives a
                // 1-based position or 0. Example: value abc and part bc give 2, which is true.
                var value = _visitor.GetValueSql(new Operand(expression.Parameters[0], null), InnovatorDataType.string_);
                var part = _visitor.GetValueSql(new Operand(expression.Parameters[1], null), InnovatorDataType.string_);
                return FormattableString.Invariant($"CHARINDEX({part}, {value}) > 0");
            }
        }
    }
}
