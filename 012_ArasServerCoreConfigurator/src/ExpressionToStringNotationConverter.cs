/*
 * Supplies the pieces for turning an expression tree into algebraic text: term operator symbols,
 * logical operator templates and bracketing of names, with the variables container kept for the
 * translation.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Aras.Server.Core.Configurator;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Converter that allows to convert ExpressionBase to its string notation.
    /// </summary>
    public partial class ExpressionToStringNotationConverter : IStringNotationConverter
    {
        /// <summary>
        /// Variables available to the translation; the constructor rejects null.
        /// </summary>
        private readonly IEnumerable<Variable> _variablesContainer;

        /// <summary>
        /// Creates new instance of converter
        /// </summary>
        /// <param name="variablesContainer">Any variables container. Typically the container is a Scope.</param>
        public ExpressionToStringNotationConverter(IEnumerable<Variable> variablesContainer)
        {
            _variablesContainer = variablesContainer ?? throw new ArgumentNullException("variablesContainer");
        }

        /// <summary>
        /// Convert ExpressionBase to string notation.
        /// </summary>
        /// <param name="expression">An provided expression</param>
        /// <returns>Algebraic notation in string form</returns>
        public string ConvertExpressionToStringNotation(ExpressionBase expression)
        {
            // A null expression throws instead of producing an empty string.
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            return TranslateToStringNotationImplementation(expression, null);
        }

        /// <summary>
        /// Names made only of ASCII letters and digits are returned as they are, and others are
        /// enclosed in square brackets, e.g. Color stays Color while Body Color becomes [Body
        /// Color]; null or empty names are returned unchanged.
        /// </summary>
        private static string AddSquareBracketsIfNeed(string name)
        {
            return string.IsNullOrEmpty(name) || Regex.IsMatch(name, @"^[a-zA-Z0-9]+$") ? name : $"[{name}]";
        }

        /// <summary>
        /// AND and OR give space-padded separators, while NOT and the three cardinality types give
        /// format strings with a {0} placeholder for their operands; any other type throws.
        /// </summary>
        private static string GetAlgebraicNotationByOperator(ExpressionType boolOperator)
        {
            switch (boolOperator)
            {
                case ExpressionType.AND: return " AND ";
                case ExpressionType.OR: return " OR ";
                case ExpressionType.NOT: return "NOT({0})";
                case ExpressionType.IMPLICATION: return "IF THEN";
                case ExpressionType.AtLeastOne: return "AT-LEAST-ONE({0})";
                case ExpressionType.AtMostOne: return "AT-MOST-ONE({0})";
                case ExpressionType.ExactlyOne: return "EXACTLY-ONE({0})";
                default:
                    throw new NotSupportedException($"{boolOperator.ToString()} type is not supported for string notation conversion");
            }
        }

        /// <summary>
        /// Maps Equal, GreaterThanOrEqual and LessThanOrEqual to =, &gt;= and &lt;=; any other
        /// operator throws.
        /// </summary>
        private static string GetAlgebraicTermOperatorNotation(TermOperator termOperator)
        {

            switch (termOperator)
            {
                case TermOperator.Equal: return
                        "=";
                case TermOperator.GreaterThanOrEqual: return
                        ">=";
                case TermOperator.LessThanOrEqual: return
                        "<=";
                default:
                    throw new NotSupportedException($"'{termOperator}' term operator is not supported for string notation conversion");
            }
        }
    }
}
