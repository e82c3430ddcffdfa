/*
 * Builds new ITerm instances; TermFlyweightFactory uses them as lookup keys for caching and
 * removal.
 */
namespace Aras.Server.Core.Configurator
{
    internal interface ITermCreator
    {
        ITerm CreateTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight);
    }
}
