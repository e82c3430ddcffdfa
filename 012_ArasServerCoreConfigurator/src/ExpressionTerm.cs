using System;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Term of expression. Initially is frozen. Cannot be changed once set.
    /// </summary>
    public class ExpressionTerm : ExpressionBase, ITerm, IEquatable<ExpressionTerm>
    {
        private int? _hashCode;

        /// <summary>
        /// Term type of expression.
        /// </summary>
        public override ExpressionType ExpressionType { get { return global::Aras.Server.Core.Configurator.ExpressionType.Term; } }

        /// <summary>
        /// The left operand of term. Only variable operand is supported.
        /// </summary>
        public ITermOperand OperandLeft { get; }

        /// <summary>
        /// The term operator
        /// </summary>
        public TermOperator Operator { get; }

        /// <summary>
        /// The right operand of term. Only NamedConstants are supported.
        /// </summary>
        public ITermOperand OperandRight { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="operator">Operator of term. Allowed operators are: '=', '>=', '&lt;='.</param>
        /// <param name="operandLeft">The left operand of term. Only variable operand is supported.</param>
        /// <param name="operandRight">The right operand of term. Only NamedConstants and constants are supported.</param>
        /// <exception cref="ArgumentNullException">operandRight is null.</exception>
        /// <exception cref="NotSupportedException">operandRight is not from the list of supported operand types. Supported types are: named constant and constant; 
        /// or the operandLeft type is not supported. The only supported operandLeft type is variable.</exception>
        public ExpressionTerm(TermOperator @operator, ITermOperand operandLeft, ITermOperand operandRight) : this(@operator, operandLeft)
        {
            VerifyRightOperandTypeAndThrowException(operandRight);

            this.OperandRight = operandRight;
        }

        /// <summary>
        /// This constructor leaves OperandRight null, which Equals and GetHashCode allow for.
        /// </summary>
        internal ExpressionTerm(TermOperator @operator, ITermOperand operandLeft)
        {
            VerifyLeftOperandTypeAndThrowException(operandLeft);

            this.Operator = @operator;
            this.OperandLeft = operandLeft;
            this.OperandRight = null;
        }

        private static void VerifyLeftOperandTypeAndThrowException(ITermOperand operandLeft)
        {
            if (operandLeft == null)
            {
                throw new ArgumentNullException("operandLeft");
            }
            if (operandLeft.OperandType != TermOperandType.Variable)
            {
                throw new NotSupportedException();
            }
        }

        private static void VerifyRightOperandTypeAndThrowException(ITermOperand operandRight)
        {
            if (operandRight == null)
            {
                throw new ArgumentNullException("operandRight");
            }
            if (operandRight.OperandType != TermOperandType.NamedConstant && operandRight.OperandType != TermOperandType.Constant)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Determines if two expression terms are the same or not.
        /// The comparing performs by their parameters values, not their references.
        /// </summary>
        /// <param name="obj">Expression to compare with this term.</param>
        /// <returns> True if the parameters and value are the same, false say otherwise.</returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as ExpressionTerm);
        }

        public bool Equals(ExpressionTerm other)
        {
            // A term with a right operand never equals one without.
            if (other == null || (this.OperandRight == null && other.OperandRight != null) ||
                    (this.OperandRight != null && other.OperandRight == null))
            {
                return false;
            }
            if (this.Operator == other.Operator)
            {
                if (this.OperandRight != null || other.OperandRight != null)
                {
                    // Constant values are compared through their Equals method, so an int 1 and a
                    // string "1" are not equal.
                    if (this.OperandLeft.GetId().Equals(other.OperandLeft.GetId(), StringComparison.Ordinal) &&
                        this.OperandRight.OperandType == other.OperandRight.OperandType)
                    {
                        if (this.OperandRight.OperandType == TermOperandType.NamedConstant)
                        {
                            // second operand is Named Constant
                            return this.OperandRight.GetId().Equals(other.OperandRight.GetId(), StringComparison.Ordinal);
                        }
                        else
                        {
                            // second operand is Constant
                            return this.OperandRight.GetValue().Equals(other.OperandRight.GetValue());
                        }
                    }
                    return false;
                }
                // Two terms that both lack a right operand are equal when their operators and
                // left operands match.
                return this.OperandLeft.GetId().Equals(other.OperandLeft.GetId(), StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Calculates HashCode of the term. Constructs it from operator, left and right operands types.
        /// </summary>
        /// <returns>Calculated HashCode value as int.</returns>
        public override int GetHashCode()
        {
            if (!this._hashCode.HasValue)
            {
                // The hash is computed once and cached, which relies on the operands never
                // changing after construction. It combines the operand references, so equal terms
                // built from separate operand objects can hash differently unless those operands
                // override GetHashCode.
                this._hashCode = HashCode.Combine(Operator, this.OperandLeft, this.OperandRight);
            }

            return this._hashCode.Value;
        }
    }
}
