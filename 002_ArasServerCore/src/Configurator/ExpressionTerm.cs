/*
 * Leaf node that compares a variable with a constant, and its type always reports Term. The
 * constructor requires a non-null left operand of type Variable, and a non-null right operand that
 * is a NamedConstant or a Constant. Equality compares the operator, the left ids (ordinal), the
 * right operand types, and then either the right ids for named constants or the right values
 * otherwise.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public class ExpressionTerm : ExpressionBase, ITerm, IEquatable<ExpressionTerm>
    {
        private int? _hashCode;

        public override ExpressionType ExpressionType
        {
            get
            {
                return ExpressionType.Term;
            }
        }

        public ITermOperand OperandLeft { get;  }

        public TermOperator Operator { get; }

        public ITermOperand OperandRight { get;  }

        public ExpressionTerm(TermOperator @operator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            VerifyOperandTypesAndThrowException(operandLeft, operandRight);
            Operator = @operator;
            OperandLeft = operandLeft;
            OperandRight = operandRight;
        }

        private static void VerifyOperandTypesAndThrowException(ITermOperand operandLeft, ITermOperand operandRight)
        {
            if (operandLeft == null)
            {
                throw new ArgumentNullException(nameof(operandLeft));
            }

            if (operandRight == null)
            {
                throw new ArgumentNullException(nameof(operandRight));
            }

            // Example: Variable = Constant passes. A Constant on the left, or a Variable on the
            // right, throws NotSupportedException.
            if (operandLeft.OperandType != TermOperandType.Variable ||
                (operandRight.OperandType != TermOperandType.NamedConstant &&
                 operandRight.OperandType != TermOperandType.Constant))
            {
                throw new NotSupportedException();
            }
        }

        public override bool Equals(object obj)
        {
            // Any object that is not an ExpressionTerm becomes null here and so compares unequal.
            return Equals(obj as ExpressionTerm);
        }

        public bool Equals(ExpressionTerm other)
        {
            if (other == null)
            {
                return false;
            }

            return
                Operator == other.Operator &&
                OperandLeft.GetId().Equals(other.OperandLeft.GetId(), StringComparison.Ordinal) &&
                OperandRight.OperandType == other.OperandRight.OperandType &&
                (OperandRight.OperandType == TermOperandType.NamedConstant ? OperandRight.GetId().Equals(other.OperandRight.GetId(), StringComparison.Ordinal) : OperandRight.GetValue().Equals(other.OperandRight.GetValue()));
        }

        public override int GetHashCode()
        {
            // The hash is computed on the first call and cached in _hashCode. The operands
            // contribute through their own GetHashCode, while Equals compares ids and values.
            return _hashCode ?? (_hashCode = HashCode.Combine(Operator, OperandLeft, OperandRight)).Value;
        }
    }
}
