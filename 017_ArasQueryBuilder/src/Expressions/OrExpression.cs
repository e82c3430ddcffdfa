/*
 * Joins a list of conditions with OR; Accept walks them in list order, then visits this node.
 */
using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    public sealed class OrExpression : GroupExpression
    {
        public OrExpression(IList<Expression> expressions) : base(expressions)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
