/*
 * Term operand identified by a named-constant id and compared case-insensitively; it carries no
 * value, so GetValue throws NotSupportedException.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public class TermOperandNamedConstant : ITermOperand
    {
        /// <summary>
        /// Readonly, and strings are immutable, so the hash cached in _hashCode stays valid for the
        /// object's life.
        /// </summary>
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
            // Case-insensitive hash matches the case-insensitive Equals, so ids differing only by case
            // hash alike.
            if (!_hashCode.HasValue)
                _hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(_namedConstantId);
            return _hashCode.Value;
        }

        public bool Equals(ITermOperand other)
        {
            if (other == null)
                return false;

            // OperandType is checked first so that && short-circuits before GetId, which throws on
            // a constant operand; a variable with the same id is still unequal because its type
            // differs.
            return OperandType == other.OperandType
                && _namedConstantId.Equals(other.GetId(), StringComparison.OrdinalIgnoreCase);
        }

    }
}
