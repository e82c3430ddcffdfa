/*
 * Like node over two values; Accept visits the first operand, then the second, and then this node.
 */
namespace Aras.QueryBuilder
{
    public sealed class LikeExpression : BinaryExpression
    {
        public LikeExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
