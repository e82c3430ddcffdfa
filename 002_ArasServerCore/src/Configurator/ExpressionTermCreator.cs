/*
 * Creates ExpressionTerm instances for the term flyweight factory. The explicit ITermCreator
 * method forwards to the typed internal one, and Instance returns a new creator on every access.
 */
namespace Aras.Server.Core.Configurator
{
    internal class ExpressionTermCreator : ITermCreator
    {
        internal static ExpressionTermCreator Instance
        {
            get
            {
                return new ExpressionTermCreator();
            }
        }

        internal ExpressionTerm CreateTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            return new ExpressionTerm(termOperator, operandLeft, operandRight);
        }

        ITerm ITermCreator.CreateTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            return CreateTerm(termOperator, operandLeft, operandRight);
        }
    }
}
