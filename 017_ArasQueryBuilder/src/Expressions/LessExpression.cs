/*
 * Less-than node over two values; Accept visits the left operand, the right operand, then this
 * node.
 */
namespace Aras.QueryBuilder
{
    public sealed class LessExpression : BinaryExpression
    {
        public LessExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
