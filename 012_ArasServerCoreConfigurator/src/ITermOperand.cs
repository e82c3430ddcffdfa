/*
 * Operand kinds for terms; operands expose either an id through GetId or a value through GetValue.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Power-of-two values allow bitwise combination of operand kinds.
    /// </summary>
    [Flags]
    public enum TermOperandType
    {
        Constant = 1,
        NamedConstant = 2,
        Variable = 4
    }

    public interface ITermOperand : IEquatable<ITermOperand>
    {
        TermOperandType OperandType { get; }

        string GetId();
        object GetValue();
    }
}
