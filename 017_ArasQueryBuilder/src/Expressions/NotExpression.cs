/*
 * Negates one condition; Accept walks the whole inner subtree before this node, so nested
 * negations are visited innermost first.
 */
namespace Aras.QueryBuilder
{
    public sealed class NotExpression : Expression
    {
        public NotExpression(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; }

        public override void Accept(ExpressionVisitor visitor)
        {
            Expression.Accept(visitor);
            visitor.Visit(this);
        }
    }
}
