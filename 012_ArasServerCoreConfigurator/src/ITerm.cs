/*
 * A binary term: a left operand, a TermOperator and a right operand.
 */
namespace Aras.Server.Core.Configurator
{
    public interface ITerm
    {
        ITermOperand OperandLeft { get; }
        TermOperator Operator { get; }
        ITermOperand OperandRight { get; }
    }
}
