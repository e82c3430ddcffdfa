/*
 * Picks the clause converter for an expression: the heuristic converter when the expression
 * matches a narrow implication template, otherwise the Tseytin converter. The template check looks
 * only at the root's single IMPLICATION child and accepts operands that are terms, a NOT over a
 * term or over a flat AND/OR, or a flat AND/OR whose NOT children wrap only terms.
 */
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    internal static class ToCnfConverterFactory
    {
        public static ToCnfConverter GetConverter(ExpressionBase expression)
        {
            return IsExpressionCorrespondsToTemplate(expression)
                ? new ExpressionToCnfHeuristicConverter(expression)
                : new ExpressionToCnfTseytinConverter(expression);
        }

        /// <summary>
        /// Switch to faster algoritm for particular expresssion template
        /// </summary>
        /// <param name="expression">Original (not simplified) congigurator expression</param>
        /// <returns>Yes if it is IMPLICATION with one level nested NOT/AND/OR/term expressions (For expression editor template)</returns>
        private static bool IsExpressionCorrespondsToTemplate(ExpressionBase expression)
        {
            // Only the root's single child is checked, not the root's own type. Example: a root
            // holding IMPLICATION(AND(a, NOT b), NOT OR(c, d)) matches, while IMPLICATION(OR(a,
            // AND(b, c)), d) does not because of the nested AND.
            if (expression.InnerExpressions.Count == 1
                && expression.InnerExpressions[0].ExpressionType == ExpressionType.IMPLICATION)
            {
                foreach (ExpressionBase innerExpression in expression.InnerExpressions[0].InnerExpressions)
                {
                    switch (innerExpression.ExpressionType)
                    {
                        case ExpressionType.NOT:
                            if (!IsNegationCorrespondsToTemplate(innerExpression, allowOrAnd: true))
                            {
                                return false;
                            }

                            break;
                        case ExpressionType.AND:
                        case ExpressionType.OR:
                            if (!IsOrAndCorrespondsToTemplate(innerExpression))
                            {
                                return false;
                            }

                            break;
                        case ExpressionType.Term:
                            break;
                        default:
                            // Any other operand type, such as a nested IMPLICATION or a macro
                            // operator, rejects the template.
                            return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// If allowOrAnd is set then allows only one level depth OR inside NOT representation
        /// </summary>
        private static bool IsNegationCorrespondsToTemplate(ExpressionBase expression, bool allowOrAnd)
        {
            // With allowOrAnd false only NOT over a term passes, so a NOT inside a flat AND/OR
            // cannot wrap a further AND/OR; a double NOT is always rejected.
            ExpressionBase innerExpression = expression.InnerExpressions[0];
            switch (innerExpression.ExpressionType)
            {
                case ExpressionType.Term:
                    return true;
                case ExpressionType.AND:
                case ExpressionType.OR:
                    return allowOrAnd && IsOrAndCorrespondsToTemplate(innerExpression);
                case ExpressionType.NOT:
                case ExpressionType.IMPLICATION:
                default:
                    return false;
            }
        }

        private static bool IsOrAndCorrespondsToTemplate(ExpressionBase expression)
        {
            // Rejects any direct AND, OR or IMPLICATION child; every other child type, terms
            // included, passes this check.
            if (expression.InnerExpressions.Any(inner => inner.ExpressionType == ExpressionType.AND
                || inner.ExpressionType == ExpressionType.OR
                || inner.ExpressionType == ExpressionType.IMPLICATION))
            {
                return false;
            }

            foreach (ExpressionBase innerNot in expression.InnerExpressions.Where(inner => inner.ExpressionType == ExpressionType.NOT))
            {
                if (!IsNegationCorrespondsToTemplate(innerNot, false))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
