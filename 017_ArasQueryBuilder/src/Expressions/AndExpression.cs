/*
 * Joins a list of conditions with AND; Accept walks the inner expressions in list order, then
 * visits this node last.
 */
using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    public sealed class AndExpression : GroupExpression
    {
        public AndExpression(IList<Expression> expressions) : base(expressions)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
