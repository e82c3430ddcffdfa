/*
 * Builds, in one visitor, an expression tree that judges a policy condition in memory. The caller
 * visits operands before the node that holds them. Each Visit pushes an Operand onto a shared
 * stack, or pops its operands and pushes the combined result, and ToLambda wraps the top of the
 * stack. Property reads, text conversion, string comparison and LIKE matching run through private
 * static helpers that the tree calls at run time. Nodes with no in-memory form throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Aras.QueryBuilder;
using LinqExpression = System.Linq.Expressions.Expression;
using ExpressionType = System.Linq.Expressions.ExpressionType;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Turns a policy condition into a C# lambda over the current item and the current user, made
    /// by <see cref="MacCsharpExpressionVisitorCreator"/>. It gives the condition the meaning its
    /// SQL has: a comparison with a missing value is unknown (null), NOT of unknown is unknown, and
    /// the lambda grants only where the condition is true. Operands are visited before the node
    /// that holds them, so each node takes its operands' expressions from a stack.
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
        /// <summary>
        /// Shared by every Visit call. Comparisons, LIKE, IS NULL, NOT, groups and method calls pop
        /// their operands and push one result, and ToLambda reads the top without popping it.
        /// </summary>
        private readonly Stack<Operand> _operands = new Stack<Operand>();
        /// <summary>
        /// Every property read and every generated method call must use these same two parameter
        /// instances that ToLambda passes to Lambda, or compiling the lambda fails because a
        /// parameter is used without being defined.
        /// </summary>
        private readonly ParameterExpression _currentItem = LinqExpression.Parameter(typeof(ItemWithProperties), "currentItem");
        private readonly ParameterExpression _currentUser = LinqExpression.Parameter(typeof(ItemWithProperties), "currentUser");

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

        /// <summary>
        /// The lambda of the visited condition: (currentItem, currentUser) => condition == true.
        /// </summary>
        public System.Linq.Expressions.Expression<Func<ItemWithProperties, ItemWithProperties, bool>> ToLambda()
        {
            // Lifted equality with true yields a plain bool, so an unknown (null) result gives
            // false and the policy does not grant.
            var condition = LinqExpression.Equal(_operands.Peek().Expression, LinqExpression.Constant(true, typeof(bool?)));
            return LinqExpression.Lambda<Func<ItemWithProperties, ItemWithProperties, bool>>(condition, _currentItem, _currentUser);
        }

        public override void Visit(Constant constant)
        {
            // The constant is typed as string here; ConvertConstantToPropertyType gives it the
            // type of the property it is compared with.
            _operands.Push(new Operand(LinqExpression.Constant(constant.Value, typeof(string)), constant, null, null));
        }

        /// <summary>
        /// A property is read from the values loaded for its entity: an xProperty from the
        /// xProperty values, an item attribute (a set of values) or a property from the property
        /// values.
        /// </summary>
        public override void Visit(Property property)
        {
            var queryItem = property.QueryItemProperty.QueryItem;
            var name = property.QueryItemProperty.Name;
            // The query item's alias picks the entity, and any alias that is not the current
            // user's reads from the current item.
            var entity = CurrentEntityTypeGetter.GetEntityType(queryItem.Alias) == CurrentEntityType.CurrentUser ? _currentUser : _currentItem;
            var propertyInfo = _xProperties.GetPropertyInfoForItemType(queryItem.ItemTypeId, name);
            if (propertyInfo is AllowedXProperty)
            {
                // The raw read is kept as the operand's XPropertyValue, so CheckXProperties can
                // wrap each comparison that uses it in a presence check.
                var getValue = GetValue(LinqExpression.Property(entity, nameof(ItemWithProperties.ItemXProperties)), name);
                // Converting the object read to a nullable type turns a missing value (null from
                // GetPropertyValue) into null instead of throwing on unboxing.
                _operands.Push(new Operand(LinqExpression.Convert(getValue, GetNullableType(propertyInfo)), property, propertyInfo, getValue));
            }
            else if (propertyInfo != null)
            {
                var getValue = GetValue(LinqExpression.Property(entity, nameof(ItemWithProperties.ItemProperties)), name);
                _operands.Push(new Operand(LinqExpression.Convert(getValue, GetNullableType(propertyInfo)), property, propertyInfo, null));
            }
            else
            {
                // A name that is neither a property nor an xProperty must be a known item
                // attribute, whose loaded values are read from ItemProperties under its name as a
                // set.
                if (_cachePermissions.GetItemAttributeByName(name) is null)
                {
                    throw new InvalidOperationException(FormattableString.Invariant($"Unknown property: {name}"));
                }

                var getValue = GetValue(LinqExpression.Property(entity, nameof(ItemWithProperties.ItemProperties)), name);
                _operands.Push(new Operand(LinqExpression.Convert(getValue, typeof(ISet<object>)), property, null, null));
            }
        }

        /// <summary>
        /// Each comparison node maps to one binary operator, and HandleComparing does the work for
        /// all of them.
        /// </summary>
        public override void Visit(EqualExpression expression)
        {
            HandleComparing(ExpressionType.Equal);
        }

        public override void Visit(NotEqualExpression expression)
        {
            HandleComparing(ExpressionType.NotEqual);
        }

        public override void Visit(GreaterExpression expression)
        {
            HandleComparing(ExpressionType.GreaterThan);
        }

        public override void Visit(GreaterOrEqualExpression expression)
        {
            HandleComparing(ExpressionType.GreaterThanOrEqual);
        }

        public override void Visit(LessExpression expression)
        {
            HandleComparing(ExpressionType.LessThan);
        }

        public override void Visit(LessOrEqualExpression expression)
        {
            HandleComparing(ExpressionType.LessThanOrEqual);
        }

        /// <summary>
        /// In the pattern '*' (and '%') stands for any text; the match ignores case.
        /// </summary>
        public override void Visit(LikeExpression expression)
        {
            // The pattern was visited last, so it is popped first.
            var pattern = _operands.Pop();
            var value = _operands.Pop();
            LinqExpression like = LinqExpression.Call(GetHelper(nameof(IsLike)), AsString(value.Expression), AsString(pattern.Expression));
            _operands.Push(new Operand(CheckXProperties(like, value, pattern), null, null, null));
        }

        public override void Visit(NullExpression expression)
        {
            var value = _operands.Pop();
            // Boxing to object lets the null test work for value and reference types alike. The
            // result is never null, so IS NULL is never unknown.
            LinqExpression isNull = LinqExpression.Convert(
                LinqExpression.Equal(LinqExpression.Convert(value.Expression, typeof(object)), LinqExpression.Constant(null)), typeof(bool?));
            _operands.Push(new Operand(CheckXProperties(isNull, value), null, null, null));
        }

        public override void Visit(NotExpression expression)
        {
            // Not on bool? keeps null as null, so NOT of unknown stays unknown.
            _operands.Push(new Operand(LinqExpression.Not(_operands.Pop().Expression), null, null, null));
        }

        public override void Visit(AndExpression expression)
        {
            // And and Or on bool? follow three-valued logic (false AND null is false, true OR null
            // is true), and both sides are always evaluated.
            HandleGroupExpression(expression, LinqExpression.And);
        }

        public override void Visit(OrExpression expression)
        {
            HandleGroupExpression(expression, LinqExpression.Or);
        }

        public override void Visit(TrueExpression expression)
        {
            _operands.Push(new Operand(LinqExpression.Constant(true, typeof(bool?)), null, null, null));
        }

        public override void Visit(FalseExpression expression)
        {
            _operands.Push(new Operand(LinqExpression.Constant(false, typeof(bool?)), null, null, null));
        }

        public override void Visit(MethodCallExpression expression)
        {
            // Parameters were pushed in order, so filling the array from the end restores it. With
            // three parameters, the first pop goes to index 2.
            var arguments = new LinqExpression[expression.Parameters.Count];
            for (var i = arguments.Length - 1; i >= 0; i--)
            {
                arguments[i] = _operands.Pop().Expression;
            }

            // The generator gets the shared entity parameters, so the call it builds reads the
            // same current item and current user as the rest of the lambda.
            var context = new CSharpExpressions.CSharpMethodCallExpressionGeneratorContext(expression, arguments, _currentItem, _currentUser);
            _operands.Push(new Operand(_cSharpMethodGenerator.Generate(context), null, null, null));
        }

        public override void Visit(InExpression expression)
        {
            // IN, COUNT, EXISTS, variables, ANY and ALL have no in-memory form, so a condition
            // using any of them cannot become a lambda.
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
        /// A constant compared with a property is read as the property's type; strings compare
        /// ignoring case, as the database collation does.
        /// </summary>
        private void HandleComparing(ExpressionType comparison)
        {
            // The right operand sits on top of the stack, so it is popped before the left.
            var second = _operands.Pop();
            var first = _operands.Pop();
            var firstExpression = ConvertConstantToPropertyType(first, second);
            var secondExpression = ConvertConstantToPropertyType(second, first);
            LinqExpression result;
            if (firstExpression.Type == typeof(string) || secondExpression.Type == typeof(string))
            {
                var compared = LinqExpression.Call(GetHelper(nameof(CompareStrings)), AsString(firstExpression), AsString(secondExpression));
                // The operator is applied to the compare result against 0. For example, "a" < "b"
                // becomes Compare("a","b") < 0. Lifting to null keeps an unknown compare result
                // unknown.
                result = LinqExpression.MakeBinary(comparison, compared, LinqExpression.Constant(0, typeof(int?)), true, null);
            }
            else
            {
                // The second side is converted to the first side's type. Lifting to null makes a
                // comparison with a missing value null rather than false; for example, 5 > null
                // gives null.
                result = LinqExpression.MakeBinary(comparison, firstExpression, LinqExpression.Convert(secondExpression, firstExpression.Type), true, null);
            }

            // Each xProperty operand adds its own presence check around the comparison.
            _operands.Push(new Operand(CheckXProperties(result, first, second), null, null, null));
        }

        private LinqExpression ConvertConstantToPropertyType(Operand operand, Operand other)
        {
            // Only a constant beside a typed, non-string property is converted, using that
            // property's type and scale. Two constants or two properties are left as they are.
            if (operand.Source is Constant constant && other.PropertyInfo != null && other.Expression.Type != typeof(string))
            {
                return _expressionTypeConverter.CastConstantExpressionToType(other.Expression.Type, other.PropertyInfo.Scale, constant, operand.Expression);
            }

            return operand.Expression;
        }

        private LinqExpression CheckXProperties(LinqExpression expression, params Operand[] operands)
        {
            // Each xProperty operand wraps the expression once more, so a comparison of two
            // xProperties gets two presence checks.
            foreach (var operand in operands.Where(o => o.XPropertyValue != null))
            {
                expression = _xPropertyExpressionHandler.HandleExpressionWithCheckXPropertyPresence(expression, operand.XPropertyValue);
            }

            return expression;
        }

        private void HandleGroupExpression(GroupExpression groupExpression, Func<LinqExpression, LinqExpression, System.Linq.Expressions.BinaryExpression> combine)
        {
            var operands = new LinqExpression[groupExpression.Expressions.Count];
            for (var i = operands.Length - 1; i >= 0; i--)
            {
                operands[i] = _operands.Pop().Expression;
            }

            // Folds from the left: (a, b, c) becomes (a op b) op c. The group needs at least one
            // expression, since operands[0] is the seed.
            _operands.Push(new Operand(operands.Skip(1).Aggregate(operands[0], (left, right) => combine(left, right)), null, null, null));
        }

        private static LinqExpression GetValue(LinqExpression values, string name)
        {
            // At run time this calls GetPropertyValue on the entity's value dictionary with the
            // name as a constant.
            return LinqExpression.Call(GetHelper(nameof(GetPropertyValue)), values, LinqExpression.Constant(name));
        }

        private static LinqExpression AsString(LinqExpression expression)
        {
            // Non-string operands are boxed and formatted by ToText, so a decimal 1.5 becomes
            // "1.5" whatever the server culture is.
            return expression.Type == typeof(string) ? expression : LinqExpression.Call(GetHelper(nameof(ToText)), LinqExpression.Convert(expression, typeof(object)));
        }

        private static Type GetNullableType(PropertyInfo propertyInfo)
        {
            // Passing false for the required flag asks for the plain type, which is then made
            // nullable where needed. For example, int becomes int?, while reference types and
            // types that are already nullable stay unchanged.
            var type = NetTypeConverter.GetNetType(propertyInfo.DataType, false);
            return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? typeof(Nullable<>).MakeGenericType(type) : type;
        }

        private static MethodInfo GetHelper(string name)
        {
            // GetMethod looks up by name among non-public static methods, so each helper must stay
            // private static and have no overloads, or the lookup fails.
            return typeof(MacCsharpExpressionVisitor).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        }

        private static object GetPropertyValue(IReadOnlyDictionary<string, object> values, string name)
        {
            // A null dictionary and a missing key both give null, which later reads as an unknown
            // value.
            return values != null && values.TryGetValue(name, out var value) ? value : null;
        }

        private static string ToText(object value)
        {
            // IFormattable values are formatted with the invariant culture, other values with
            // ToString, and null stays null.
            return value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString();
        }

        private static int? CompareStrings(string first, string second)
        {
            // A missing side makes the comparison unknown, and the lifted operator in
            // HandleComparing passes that null on.
            if (first is null || second is null)
            {
                return null;
            }

            return string.Compare(first, second, CSharpExpressions.StringComparisonConstants.DefaultStringComparison);
        }

        private static bool? IsLike(string value, string pattern)
        {
            if (value is null || pattern is null)
            {
                return null;
            }

            // Every character except a wildcard is escaped, so "a.b*" becomes "^a\.b.*$".
            // Singleline lets ".*" also match line breaks in the value.
            var regex = "^" + string.Concat(pattern.Select(c => c == '*' || c == '%' ? ".*" : Regex.Escape(c.ToString()))) + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }

        /// <summary>
        /// An operand on the stack: its expression, the condition value it was made from, the
        /// property it reads (when one) and the read of an xProperty value (when one).
        /// </summary>
        private sealed class Operand
        {
            public Operand(LinqExpression expression, Value source, PropertyInfo propertyInfo, LinqExpression xPropertyValue)
            {
                Expression = expression;
                Source = source;
                PropertyInfo = propertyInfo;
                XPropertyValue = xPropertyValue;
            }

            public LinqExpression Expression { get; }

            public Value Source { get; }

            /// <summary>
            /// Set only for property and xProperty reads, and used by ConvertConstantToPropertyType
            /// to pick the type and scale of the constant beside it.
            /// </summary>
            public PropertyInfo PropertyInfo { get; }

            /// <summary>
            /// Set only for xProperty reads, and used by CheckXProperties to add the presence
            /// check.
            /// </summary>
            public LinqExpression XPropertyValue { get; }
        }
    }
}
