/*
 * Less-or-equal node; Accept visits FirstOperand and SecondOperand in that order, then passes this
 * node to the visitor.
 */
namespace Aras.QueryBuilder
{
    public sealed class LessOrEqualExpression : BinaryExpression
    {
        public LessOrEqualExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
