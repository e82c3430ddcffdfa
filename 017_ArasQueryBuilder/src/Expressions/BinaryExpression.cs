/*
 * Holds the two operands shared by the comparison nodes.
 */
namespace Aras.QueryBuilder
{
    /// <summary>
    /// A comparison of two values.
    /// </summary>
    public abstract class BinaryExpression : Expression
    {
        protected BinaryExpression(Value firstOperand, Value secondOperand)
        {
            FirstOperand = firstOperand;
            SecondOperand = secondOperand;
        }

        public Value FirstOperand { get; }

        public Value SecondOperand { get; }

        /// <summary>
        /// Visits FirstOperand before SecondOperand. Each comparison's Accept calls this first and
        /// then visits itself, so a visitor sees the left operand, the right operand, then the
        /// node.
        /// </summary>
        protected void AcceptOperands(ExpressionVisitor visitor)
        {
            FirstOperand.Accept(visitor);
            SecondOperand.Accept(visitor);
        }
    }
}
