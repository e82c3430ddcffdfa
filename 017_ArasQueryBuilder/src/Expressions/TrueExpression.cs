/*
 * Leaf condition with no operands; Accept visits only this node.
 */
namespace Aras.QueryBuilder
{
    public sealed class TrueExpression : Expression
    {
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
