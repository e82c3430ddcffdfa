/*
 * Greater-than node over two values: Accept visits FirstOperand, then SecondOperand, then hands
 * this node to the visitor.
 */
namespace Aras.QueryBuilder
{
    public sealed class GreaterExpression : BinaryExpression
    {
        public GreaterExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
