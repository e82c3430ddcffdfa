/*
 * Greater-or-equal node; its Accept visits both operands left to right before handing this node to
 * its own Visit overload.
 */
namespace Aras.QueryBuilder
{
    public sealed class GreaterOrEqualExpression : BinaryExpression
    {
        public GreaterOrEqualExpression(Value firstOperand, Value secondOperand) : base(firstOperand, secondOperand)
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            AcceptOperands(visitor);
            visitor.Visit(this);
        }
    }
}
