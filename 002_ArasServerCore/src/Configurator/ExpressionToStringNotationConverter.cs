/*
 * Renders an expression tree as readable text, replacing variable and named-constant ids with
 * names taken from the supplied variables and their enums. A term becomes "name operator value".
 * Logical nodes join their children with AND or OR, wrap a child in NOT(...), write IF child THEN
 * child, or list the children inside AT-LEAST-ONE, AT-MOST-ONE or EXACTLY-ONE separated by " | ".
 * Recursion passes the parent node so that a child with siblings can be parenthesized. Unsupported
 * operators, term operators or constant types throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core.Configurator
{
    public class ExpressionToStringNotationConverter : IStringNotationConverter
    {
        private readonly IEnumerable<Variable> _variablesContainer;

        public ExpressionToStringNotationConverter(IEnumerable<Variable> variablesContainer)
        {
            _variablesContainer = variablesContainer ?? throw new ArgumentNullException(nameof(variablesContainer));
        }

        public string ConvertExpressionToStringNotation(ExpressionBase expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }

            return TranslateToStringNotationImplementation(expression, null);
        }

        private string TranslateToStringNotationImplementation(ExpressionBase expression, ExpressionBase parentExpression)
        {
            if (expression.ExpressionType == ExpressionType.Term)
            {
                var exprTerm = (ExpressionTerm)expression;
                var variableId = exprTerm.OperandLeft.GetId();
                var variable = _variablesContainer.FirstOrDefault(var => var.Id == variableId);
                // Falls back to the raw id when no variable matches or when its name is null.
                var varName = variable?.Name ?? variableId;
                string valueName;

                var operandRight = exprTerm.OperandRight;

                if (operandRight.OperandType == TermOperandType.NamedConstant)
                {
                    var namedConstId = operandRight.GetId();
                    // The named constant is found through the variable's enum. If any step is
                    // missing, the raw id is used instead.
                    valueName = variable?.Enum?.FindNamedConstantById(namedConstId)?.Name ?? namedConstId;
                }
                else if (operandRight.OperandType == TermOperandType.Constant)
                {
                    var constVal = operandRight.GetValue();
                    var constValType = constVal.GetType();

                    // The constant's runtime type must be a key in
                    // ExpressionConverter.TypeTranslator. The mapped DataType then chooses how the
                    // value is formatted.
                    if (!ExpressionConverter.TypeTranslator.TryGetValue(constValType, out var dataType))
                    {
                        throw new NotSupportedException(FormattableString.Invariant($"'{constValType.FullName}' constant data type is not supported as the right operand type for string notation conversion"));
                    }

                    // DateTime values go through I18NUtils.DateTimeConverter.ToLocalString. All
                    // other values are formatted with the invariant culture, so the output does
                    // not depend on the server locale.
                    valueName = dataType == DataType.DateTime ? I18NUtils.DateTimeConverter.ToLocalString(null, (DateTime)constVal) : Convert.ToString(constVal, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new NotSupportedException(FormattableString.Invariant($"{exprTerm.OperandRight.OperandType} is not supported as the right operand type for string notation conversion"));
                }

                // Example: a variable named Color with a named constant Dark Red gives "Color =
                // [Dark Red]".
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2}", AddSquareBracketsIfNeed(varName), GetAlgebraicTermOperatorNotation(exprTerm.Operator), AddSquareBracketsIfNeed(valueName));
            }

            var ret = string.Empty;
            var alhebraicNotation = GetAlgebraicNotationByOperator(expression.ExpressionType);

            // Counting operators render all children, including empty results, inside a single
            // template and are never parenthesized.
            if (expression.ExpressionType == ExpressionType.AtLeastOne || expression.ExpressionType == ExpressionType.AtMostOne || expression.ExpressionType == ExpressionType.ExactlyOne)
            {
                var inner = expression.InnerExpressions.Select(expr => TranslateToStringNotationImplementation(expr, expression));
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, alhebraicNotation, string.Join(" | ", inner));
            }

            foreach (var expr in expression.InnerExpressions)
            {
                var translationResult = TranslateToStringNotationImplementation(expr, expression);

                if (!string.IsNullOrEmpty(translationResult))
                {
                    if (expression.ExpressionType == ExpressionType.NOT)
                    {
                        // Each non-empty child text is wrapped as NOT(child).
                        ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, alhebraicNotation, translationResult);
                    }
                    else if (expression.ExpressionType == ExpressionType.IMPLICATION)
                    {
                        var imp = alhebraicNotation.Split(' ');
                        var isRetStringEmpty = string.IsNullOrEmpty(ret);
                        var resultStr = isRetStringEmpty ? "{0} {1} " : "{0} {1}";
                        // "IF THEN" splits into "IF" and "THEN". The first non-empty child gets
                        // "IF a " and the next gets "THEN b", so children a and b give "IF a THEN
                        // b".
                        ret += string.Format(System.Globalization.CultureInfo.InvariantCulture, resultStr, imp[isRetStringEmpty ? 0 : 1], translationResult);
                    }
                    else
                    {
                        // AND and OR put the separator only between non-empty children, for
                        // example "a AND b AND c".
                        ret += !string.IsNullOrEmpty(ret) ? alhebraicNotation + translationResult : translationResult;
                    }
                }
            }

            // Wraps a nested node that has siblings in parentheses, except under IMPLICATION or
            // when the node is NOT, which already brings its own parentheses. The root is never
            // wrapped. Example: OR(a, b) inside AND(that, c) gives "(a OR b) AND c".
            return parentExpression != null && parentExpression.InnerExpressions.Count > 1
                       && parentExpression.ExpressionType != ExpressionType.IMPLICATION
                       && expression.ExpressionType != ExpressionType.NOT
                ? $"({ret})"
                : ret;
        }

        private static string AddSquareBracketsIfNeed(string name)
        {
            // Names made only of ASCII letters and digits, and empty names, stay bare. Anything
            // else, such as "Dark Red", becomes "[Dark Red]".
            return string.IsNullOrEmpty(name) || Regex.IsMatch(name, "^[a-zA-Z0-9]+$") ? name : string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]", name);
        }

        private static string GetAlgebraicNotationByOperator(ExpressionType boolOperator)
        {
            switch (boolOperator)
            {
                case ExpressionType.AND:
                    return " AND ";
                case ExpressionType.OR:
                    return " OR ";
                case ExpressionType.NOT:
                    // The doubled braces leave a literal {0} placeholder in the interpolated
                    // string for the later string.Format call.
                    return $"NOT({{0}})";
                case ExpressionType.IMPLICATION:
                    return "IF THEN";
                case ExpressionType.AtLeastOne:
                    return "AT-LEAST-ONE({0})";
                case ExpressionType.AtMostOne:
                    return "AT-MOST-ONE({0})";
                case ExpressionType.ExactlyOne:
                    return "EXACTLY-ONE({0})";
                default:
                    throw new NotSupportedException(boolOperator + " type is not supported for string notation conversion");
            }
        }

        private static string GetAlgebraicTermOperatorNotation(TermOperator termOperator)
        {
            switch (termOperator)
            {
                case TermOperator.Equal:
                    return "=";
                case TermOperator.GreaterThanOrEqual:
                    return ">=";
                case TermOperator.LessThanOrEqual:
                    return "<=";
                default:
                    throw new NotSupportedException(FormattableString.Invariant($"'{termOperator}' term operator is not supported for string notation conversion"));
            }
        }
    }
}
