/*
 * Translates a query-builder condition tree into a SQL Server ScriptDom boolean expression, used
 * as a reduced permission condition. The handlers for comparisons, LIKE, IS NULL, NOT, AND and OR
 * each push one fragment onto a shared stack. NOT and group handlers pop the fragments their
 * operands left there, so operands must be visited before their parent, and ToSql reads the final
 * top. Constants and properties push nothing: their Visit methods only validate, and their parents
 * turn them into literals or column references, typing a constant by the property it is compared
 * with. Node kinds with no SQL form here throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MultiPartIdentifier = Microsoft.SqlServer.TransactSql.ScriptDom.MultiPartIdentifier;
using BinaryExpression = Aras.QueryBuilder.BinaryExpression;

namespace Aras.Server.Core.AccessControl
{
    /// <summary>
    /// Generator of sql boolean expressions
    /// to create reduced versions of original permission queries 
    /// </summary>
    internal class SqlScriptDomExpressionGenerator : ExpressionVisitor
    {
        /// <summary>
        /// Formatted with a node type name, e.g. nameof(Count) gives "Count is not supported.".
        /// </summary>
        private const string IsNotSupportedTemplate = "{0} is not supported.";

        /// <summary>
        /// Visit(Property) accepts only non-federated properties of these types, and
        /// ConvertConstantToScalarExpression has literal forms only for these five types.
        /// </summary>
        private static readonly IReadOnlyCollection<InnovatorDataType> SupportedDataTypes = new List<InnovatorDataType>
        {
            InnovatorDataType.string_,
            InnovatorDataType.integer_,
            InnovatorDataType.md5_,
            InnovatorDataType.image_,
            InnovatorDataType.text_
        };

        /// <summary>
        /// Keyed by the exact runtime type of a comparison node, so subclasses are not matched;
        /// NotEqual renders as &lt;&gt;.
        /// </summary>
        private static readonly Dictionary<Type, BooleanComparisonType> BinaryExpressionTypeMap =
            new()
            {
                { typeof(EqualExpression), BooleanComparisonType.Equals },
                { typeof(NotEqualExpression), BooleanComparisonType.NotEqualToBrackets },
                { typeof(GreaterExpression), BooleanComparisonType.GreaterThan },
                { typeof(GreaterOrEqualExpression), BooleanComparisonType.GreaterThanOrEqualTo },
                { typeof(LessExpression), BooleanComparisonType.LessThan },
                { typeof(LessOrEqualExpression), BooleanComparisonType.LessThanOrEqualTo }
            };

        /// <summary>
        /// Holds finished fragments between visits; each popping handler expects its operands'
        /// fragments on top, with the last operand's fragment popped first.
        /// </summary>
        private readonly Stack<TSqlFragment> _fragments;
        private readonly ICacheProperties _propertiesCache;
        private readonly IErrorLookup _errorLookup;

        public SqlScriptDomExpressionGenerator(ICacheProperties propertiesCache, IErrorLookup errorLookup)
        {
            _fragments = new Stack<TSqlFragment>();
            _propertiesCache = propertiesCache;
            _errorLookup = errorLookup;
        }

        /// <summary>
        /// Returns the top fragment without popping it, so it is only meaningful after the whole
        /// tree has been visited; calling it twice returns the same fragment, and on an empty stack
        /// Peek throws.
        /// </summary>
        public BooleanExpression ToSql()
        {
            return (BooleanExpression)_fragments.Peek();
        }

        public override void Visit(InExpression expression)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(InExpression)));
        }

        /// <summary>
        /// Constants are turned into literals by the enclosing comparison and are only checked
        /// here; a raw value that Mandatory.EnvironmentAttributeInfo accepts as a name counts as a
        /// parameter and is rejected.
        /// </summary>
        public override void Visit(Constant constant)
        {
            if (IsParameter(constant))
            {
                throw new InvalidOperationException("Parameters are not supported");
            }
        }

        public override void Visit(Count value)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(Count)));
        }

        public override void Visit(NotExpression expression)
        {
            // Replaces the operand's fragment on the stack with NOT (operand), so the stack depth
            // stays the same.
            var expr = (BooleanExpression)_fragments.Pop();
            var notExpr = new BooleanNotExpression
            {
                Expression = new BooleanParenthesisExpression
                {
                    Expression = expr
                }
            };
            _fragments.Push(notExpr);
        }

        public override void Visit(AndExpression expression)
        {
            HandleGroupExpression(expression, BooleanBinaryExpressionType.And);
        }

        public override void Visit(OrExpression expression)
        {
            HandleGroupExpression(expression, BooleanBinaryExpressionType.Or);
        }

        public override void Visit(EqualExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(NotEqualExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(GreaterExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(GreaterOrEqualExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(LessExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(LessOrEqualExpression expression)
        {
            HandleComparing(expression);
        }

        public override void Visit(LikeExpression expression)
        {
            // The pattern operand is converted as a string literal or column and then wrapped in
            // REPLACE calls, so the translation runs in SQL and also works when the pattern is a
            // column; the backslash escape matches the escaping those REPLACE calls add.
            var right = ConvertInnovatorLikePatternToSqlLikePattern(ConvertValueToScalarExpression(expression.SecondOperand));

            var like = new LikePredicate
            {
                EscapeExpression = CreateUnicodeStringLiteral("\\"),
                FirstExpression = ConvertValueToScalarExpression(expression.FirstOperand),
                SecondExpression = right
            };

            _fragments.Push(like);
        }

        private static FunctionCall AddReplace(ScalarExpression targetExpression, string pattern, string replacement)
        {
            return new FunctionCall
            {
                FunctionName = new Identifier
                {
                    Value = "REPLACE",
                    QuoteType = QuoteType.NotQuoted
                },
                Parameters =
                {
                    targetExpression,
                    CreateUnicodeStringLiteral(pattern),
                    CreateUnicodeStringLiteral(replacement)
                }
            };
        }

        private static FunctionCall ConvertInnovatorLikePatternToSqlLikePattern(ScalarExpression expressionForReplacing)
        {
            // Innermost first: backslashes are doubled before anything else, so the backslashes
            // added by the later '_' replacement stay single escapes; then '*' becomes the SQL
            // wildcard '%', and '_' is escaped so it matches literally. Example: a*b_c becomes
            // a%b\_c, and a\b becomes a\\b.
            return AddReplace(AddReplace(AddReplace(expressionForReplacing, "\\", "\\\\"), "*", "%"), "_", "\\_");
        }

        public override void Visit(TrueExpression expression)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(TrueExpression)));
        }

        public override void Visit(FalseExpression expression)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(FalseExpression)));
        }

        public override void Visit(NullExpression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }

            // The value is converted as a string; for an md5 property the tested expression is
            // ISNULL(column, '0').
            var property = ConvertValueToScalarExpression(expression.Value);
            var isNull = new BooleanIsNullExpression { Expression = property };
            _fragments.Push(isNull);
        }

        public override void Visit(ExistsExpression expression)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(ExistsExpression)));
        }

        public override void Visit(MethodCallExpression expression)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(MethodCallExpression)));
        }

        public override void Visit(Property property)
        {
            // Validates only and pushes nothing; the column reference is built by the enclosing
            // handler. The error text comes from the error lookup, keyed by whether the property
            // is federated, and names the property by its label, or by its name when the label is
            // null.
            var propertyInfo = ConvertToPropertyInfo(property);

            if (!SupportedDataTypes.Contains(propertyInfo.DataType) ||
                propertyInfo.IsFederated)
            {
                var dataType = DataTypesConverter.InnDataTypesToString(propertyInfo.DataType);
                var key = propertyInfo.IsFederated ? "ac_PropertyHasUnsupportedFederatedType" : "ac_PropertyHasUnsupportedType";
                throw new InvalidOperationException(_errorLookup.Lookup(key, propertyInfo.Label ?? propertyInfo.Name, dataType));
            }
        }

        public override void Visit(Variable value)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(Variable)));
        }

        public override void Visit(Any value)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(Any)));
        }

        public override void Visit(All value)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, IsNotSupportedTemplate, nameof(All)));
        }

        private static bool IsParameter(Constant constant)
        {
            return Mandatory.EnvironmentAttributeInfo.IsValidName(constant.RawValue);
        }

        private PropertyInfo ConvertToPropertyInfo(Property property)
        {
            // The property is resolved through the properties cache by the query item's item type
            // id and the property's name.
            var itemTypeId = property.QueryItemProperty.QueryItem.ItemTypeId;
            var propertyName = property.QueryItemProperty.Name;

            return _propertiesCache.GetPropertyInfo(itemTypeId, propertyName);
        }

        private void HandleComparing(BinaryExpression expression)
        {
            // Both operands are converted with the same target type, so a constant takes the
            // literal form of the property it is compared with. Example: integer property against
            // constant "42" gives column = 42, while "4.2" fails the integer check and throws.
            var targetType = GetTargetOperandType(expression);
            var first = ConvertValueToScalarExpression(expression.FirstOperand, targetType);
            var second = ConvertValueToScalarExpression(expression.SecondOperand, targetType);
            var type = GetComparisonType(expression);
            var right = new BooleanComparisonExpression
            {
                ComparisonType = type,
                FirstExpression = first,
                SecondExpression = second
            };

            _fragments.Push(right);
        }

        private InnovatorDataType GetTargetOperandType(BinaryExpression expression)
        {
            // Two constants or two properties give no single property to type against, so both
            // fall back to string; property operands ignore this type anyway.
            if (expression.FirstOperand is Constant && expression.SecondOperand is Constant)
            {
                return InnovatorDataType.string_;
            }

            if (expression.FirstOperand is Property && expression.SecondOperand is Property)
            {
                return InnovatorDataType.string_;
            }
            // Otherwise the property side decides, with the first operand preferred; when neither
            // side is a property this throws.
            var targetOperand = expression.FirstOperand as Property ??
                                expression.SecondOperand as Property ??
                                throw new InvalidOperationException("Only Constant and Property must be used at conditions.");

            return ConvertToPropertyInfo(targetOperand).DataType;
        }

        private ScalarExpression ConvertValueToScalarExpression(Value value, InnovatorDataType constantType = InnovatorDataType.string_)
        {
            // Only constants and properties have a SQL form here; any other operand kind throws.
            return value switch
            {
                Constant constant => ConvertConstantToScalarExpression(constant, constantType),
                Property property => ConvertPropertyToScalarExpression(property),
                _ => throw new InvalidOperationException()
            };
        }

        private static ScalarExpression ConvertConstantToScalarExpression(
            Constant constant,
            InnovatorDataType dataType = InnovatorDataType.string_)
        {
            // string and text give N'...' literals, and md5 and image give non-national '...'
            // literals. integer gives an unquoted literal only when the text parses as an int with
            // an optional leading sign ("-7" passes, "7.0", " 7" and "3000000000" do not). Any
            // other type throws ArgumentOutOfRangeException.
            switch (dataType)
            {
                case InnovatorDataType.string_:
                case InnovatorDataType.text_:
                    return CreateUnicodeStringLiteral(constant.RawValue);

                case InnovatorDataType.integer_:
                    if (IsValidInteger(constant.RawValue))
                    {
                        return new IntegerLiteral { Value = constant.RawValue };
                    }
                    throw new InvalidOperationException();

                case InnovatorDataType.md5_:
                case InnovatorDataType.image_:
                    return CreateStringLiteral(constant.RawValue);
            }
            throw new ArgumentOutOfRangeException(nameof(dataType));

            static bool IsValidInteger(string value)
            {
                return int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
            }
        }

        private ScalarExpression ConvertPropertyToScalarExpression(Property property)
        {
            var item = property.QueryItemProperty.QueryItem;
            var propertyInfo = ConvertToPropertyInfo(property);
            // Columns are referenced as "alias"."name", using the query item's alias.
            var propertyReference = CreatePropertyReference(item, propertyInfo);
            // md5 columns are wrapped in ISNULL(column, '0'), so a NULL hash takes part in
            // comparisons as the string '0'.
            if (propertyInfo.DataType == InnovatorDataType.md5_)
            {
                return new FunctionCall
                {
                    FunctionName = new Identifier
                    {
                        Value = "ISNULL",
                        QuoteType = QuoteType.NotQuoted
                    },
                    Parameters =
                    {
                        propertyReference,
                        CreateStringLiteral("0")
                    }
                };
            }

            return propertyReference;
        }

        private void HandleGroupExpression(GroupExpression groupExpression, BooleanBinaryExpressionType @operator)
        {
            // Pops one fragment per sub-expression, so the group's children must be the last ones
            // pushed, and there must be at least two. Pop order reverses the children: for A, B, C
            // pushed in that order the result is ((C op B) op A), which has the same truth value
            // for AND and OR.
            var group = new BooleanBinaryExpression
            {
                BinaryExpressionType = @operator,
                FirstExpression = (BooleanExpression)_fragments.Pop(),
                SecondExpression = (BooleanExpression)_fragments.Pop()
            };
            var count = groupExpression.Expressions.Count;
            for (var i = 2; i < count; i++)
            {
                group = new BooleanBinaryExpression
                {
                    BinaryExpressionType = @operator,
                    FirstExpression = group,
                    SecondExpression = (BooleanExpression)_fragments.Pop()
                };
            }

            // Parentheses keep the group's grouping when it is nested inside a parent expression.
            var groupParenthesis = new BooleanParenthesisExpression { Expression = group };
            _fragments.Push(groupParenthesis);
        }

        private static BooleanComparisonType GetComparisonType(BinaryExpression expression)
        {
            // A comparison node whose exact type is not in the map throws, naming its type.
            if (!BinaryExpressionTypeMap.TryGetValue(expression.GetType(), out var result))
            {
                var typeName = expression.GetType().Name;
                throw new InvalidOperationException(FormattableString.Invariant($"{typeName} isn't convertable to criteria condition."));
            }

            return result;
        }

        private static StringLiteral CreateUnicodeStringLiteral(string sourceString)
        {
            // National literal, rendered N'...', for Unicode text.
            return new StringLiteral { IsNational = true, Value = sourceString };
        }

        private static StringLiteral CreateStringLiteral(string sourceString)
        {
            return new StringLiteral { Value = sourceString };
        }

        private static ColumnReferenceExpression CreatePropertyReference(QueryItem queryItem, PropertyInfo property)
        {
            // Both parts are double-quoted identifiers, so the alias and property name are used
            // exactly as written.
            return new ColumnReferenceExpression
            {
                MultiPartIdentifier = new MultiPartIdentifier
                {
                    Identifiers =
                    {
                        new Identifier
                        {
                            Value = queryItem.Alias,
                            QuoteType = QuoteType.DoubleQuote
                        },
                        new Identifier
                        {
                            Value = property.Name,
                            QuoteType = QuoteType.DoubleQuote
                        }
                    }
                }
            };
        }
    }
}
