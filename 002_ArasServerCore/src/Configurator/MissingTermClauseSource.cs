/*
 * Clause source for the negation of a single term: it wraps the term in a NOT expression and keeps
 * the term itself for callers.
 */
namespace Aras.Server.Core.Configurator
{
  internal class MissingTermClauseSource : ExpressionClauseSource
  {
    internal ExpressionTerm Term { get; }

    public MissingTermClauseSource(ExpressionTerm term, bool supportExtendedTermForms) :
      base(new ExpressionLogical(ExpressionType.NOT) { InnerExpressions = { term } }, supportExtendedTermForms)
    {
      Term = term;
    }
  }
}
