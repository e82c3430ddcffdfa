/*
 * Equality node over two values; Accept visits the first operand, the second, then this node.
 */
namespace Aras.QueryBuilder
{
    public sealed class EqualExpression : BinaryExpression
    {
        public EqualExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
