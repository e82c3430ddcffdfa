/*
 * Wraps a Constant<T> as a term operand that compares and hashes by its Value; it has no id, so
 * GetId throws.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public class TermOperandConstant<T> : ITermOperand
    {
        private readonly Constant<T> _operand;
        private int? _hashCode;

        public TermOperandType OperandType => TermOperandType.Constant;

        public TermOperandConstant(Constant<T> constant)
        {
            _operand = constant;
        }

        public string GetId()
        {
            throw new NotSupportedException();
        }

        public object GetValue()
        {
            return _operand.Value;
        }

        public override int GetHashCode()
        {
            // Computed on first use, then reused.
            if (!_hashCode.HasValue)
                _hashCode = _operand.Value.GetHashCode();
            return _hashCode.Value;
        }

        public bool Equals(ITermOperand other)
        {
            if (other == null)
                return false;

            // Values compare with object.Equals after boxing, so an int 1 and a long 1 are
            // unequal; checking OperandType first avoids calling GetValue on id-based operands,
            // where it throws.
            if (OperandType == other.OperandType)
                return _operand.Value.Equals(other.GetValue());
            else
                return false;
        }

    }
}
