/*
 * Leaf condition; Accept visits only this node, having no operands.
 */
namespace Aras.QueryBuilder
{
    public sealed class FalseExpression : Expression
    {
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
