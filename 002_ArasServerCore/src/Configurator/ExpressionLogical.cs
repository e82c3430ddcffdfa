/*
 * Logical operator node of an expression tree. The constructor rejects Term, which belongs to leaf
 * nodes. InnerTerms walks the subtree depth-first, collecting every term leaf, and then removes
 * duplicates using ExpressionTerm equality.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    public class ExpressionLogical : ExpressionBase
    {
        /// <summary>
        /// Rebuilt on every access. The result keeps the first occurrence of each term in a
        /// depth-first, left-to-right walk.
        /// </summary>
        public List<ExpressionTerm> InnerTerms => GetInnerTerms(this).Distinct().ToList();

        public ExpressionLogical(ExpressionType expressionType)
        {
            if (expressionType == ExpressionType.Term)
            {
                throw new System.NotSupportedException();
            }

            ExpressionType = expressionType;
        }

        private static List<ExpressionTerm> GetInnerTerms(ExpressionBase expression)
        {
            var terms = new List<ExpressionTerm>();

            foreach (var e in expression.InnerExpressions)
            {
                if (e.ExpressionType != ExpressionType.Term)
                {
                    var tempTerms = GetInnerTerms(e);
                    terms.AddRange(tempTerms);
                    continue;
                }

                terms.Add(e as ExpressionTerm);
            }

            return terms;
        }
}
}
