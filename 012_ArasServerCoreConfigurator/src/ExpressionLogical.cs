/*
 * Represents a logical node of an expression tree (AND, OR, NOT and the cardinality types) and can
 * collect every term beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Logical expression
    /// </summary>
    public class ExpressionLogical : ExpressionBase
    {
        /// <summary>
        /// Gets all terms in expression
        /// </summary>
        public List<ExpressionTerm> InnerTerms
        {
            // Recomputed on each read: terms are gathered depth-first and duplicates removed by
            // ExpressionTerm's Equals and GetHashCode, keeping first occurrences, e.g. AND(a=x,
            // OR(a=x, b=y)) gives [a=x, b=y].
            get { return GetInnerTerms(this).Distinct().ToList(); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="expressionType">Type of expression. The type must not be equal to <see cref="Server.Core.Configurator.ExpressionType.Term">Term</see></param>
        public ExpressionLogical(ExpressionType expressionType)
        {
            // Term is rejected; leaf terms use ExpressionTerm, which reports that type itself.
            if (expressionType == ExpressionType.Term)
            {
                throw new NotSupportedException();
            }

            this.ExpressionType = expressionType;
        }
        /// <summary>
        /// Recurses into every non-term child, so terms nested at any depth are included.
        /// </summary>
        private static List<ExpressionTerm> GetInnerTerms(ExpressionBase expression)
        {
            List<ExpressionTerm> terms = new List<ExpressionTerm>();
            foreach (ExpressionBase expr in expression.InnerExpressions)
            {
                if (expr.ExpressionType != ExpressionType.Term)
                {
                    List<ExpressionTerm> expressionTerm = GetInnerTerms(expr);
                    terms.AddRange(expressionTerm);
                }
                else
                {
                    terms.Add(expr as ExpressionTerm);
                }
            }
            return terms;
        }
    }
}
