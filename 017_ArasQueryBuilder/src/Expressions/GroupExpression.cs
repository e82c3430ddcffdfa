using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// An expression joining two or more conditions with one logical operator.
    /// </summary>
    public abstract class GroupExpression : Expression
    {
        protected GroupExpression(IList<Expression> expressions)
        {
            Expressions = expressions;
        }

        public IList<Expression> Expressions { get; }

        protected void AcceptOperands(ExpressionVisitor visitor)
        {
            foreach (var expression in Expressions)
            {
                expression.Accept(visitor);
            }
        }
    }
}
