/*
 * Creates ExpressionTerm instances for a term flyweight factory and exposes them through the
 * ITermCreator interface.
 */
namespace Aras.Server.Core.Configurator
{
    internal class ExpressionTermCreator : ITermCreator
    {
        /// <summary>
        /// Returns a new creator on each access.
        /// </summary>
        internal static ExpressionTermCreator Instance { get { return new ExpressionTermCreator(); } }

        internal ExpressionTerm CreateTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            return new ExpressionTerm(termOperator, operandLeft, operandRight);
        }

        /// <summary>
        /// The explicit interface member forwards to the typed method, whose ExpressionTerm
        /// constructor validates both operands.
        /// </summary>
        ITerm ITermCreator.CreateTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            return CreateTerm(termOperator, operandLeft, operandRight);
        }
    }
}
