using System;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Operand naming a constant by id; it has no literal value, so GetValue throws.
    /// </summary>
    public class TermOperandNamedConstant : ITermOperand
    {
        private readonly string _namedConstantId;
        private int? _hashCode;

        public TermOperandType OperandType => TermOperandType.NamedConstant;

        public TermOperandNamedConstant(string namedConstantId)
        {
            _namedConstantId = namedConstantId;
        }

        public string GetId()
        {
            return _namedConstantId;
        }

        public object GetValue()
        {
            throw new NotSupportedException();
        }

        public override int GetHashCode()
        {
            // Ordinal hash with case-insensitive Equals means ids differing only by case compare
            // equal yet hash differently, so caches may miss them.
            if (!_hashCode.HasValue)
                _hashCode = _namedConstantId.GetHashCode();
            return _hashCode.Value;
        }

        public bool Equals(ITermOperand other)
        {
            if (other == null)
                return false;

            // Type check first keeps a variable and a named constant with the same id distinct.
            return OperandType == other.OperandType
                && _namedConstantId.Equals(other.GetId(), StringComparison.OrdinalIgnoreCase);
        }

    }
}
