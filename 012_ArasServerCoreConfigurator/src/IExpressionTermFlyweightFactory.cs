/*
 * Extends the term factory with a getter that returns terms typed as ExpressionTerm instead of
 * ITerm.
 */
namespace Aras.Server.Core.Configurator
{
    public interface IExpressionTermFlyweightFactory : ITermFlyweightFactory
    {
        ExpressionTerm GetExpressionTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight);
    }
}
