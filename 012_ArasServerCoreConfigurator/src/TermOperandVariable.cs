/*
 * Term operand referring to a variable by id, with case-insensitive equality and hash; GetValue
 * throws because it holds no value.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public class TermOperandVariable : ITermOperand
    {
        private readonly string _variableId;
        private int? _hashCode;

        public TermOperandType OperandType => TermOperandType.Variable;

        public TermOperandVariable(string variableId)
        {
            _variableId = variableId;
        }

        public string GetId()
        {
            return _variableId;
        }

        public object GetValue()
        {
            throw new NotSupportedException();
        }

        public override int GetHashCode()
        {
            // Case-insensitive hash, consistent with the case-insensitive equality.
            if (!_hashCode.HasValue)
                _hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(_variableId);
            return _hashCode.Value;
        }

        public bool Equals(ITermOperand other)
        {
            if (other == null)
                return false;

            // Matching ids alone are not enough: a named constant with id "x" differs from
            // variable "x". Checking the type first also keeps GetId from being called on a
            // constant operand, whose GetId throws.
            return OperandType == other.OperandType
                && _variableId.Equals(other.GetId(), StringComparison.OrdinalIgnoreCase);
        }

    }
}
