/*
 * Turns an expression into CNF clauses with a converter from ToCnfConverterFactory. Each literal
 * goes through PreprocessSingleClause, the hook that subclasses override to check or change
 * literals. GetClauses creates the clause sequence once through GetClausesImplementation and
 * reuses it after that.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
  internal abstract class ClauseSource
  {
    private IEnumerable<List<ClauseLiteral>> _clauses;

    public ExpressionBase Expression { get; }

    protected ClauseSource(ExpressionBase expression)
    {
      Expression = expression;
    }

    public IEnumerable<List<ClauseLiteral>> GetClauses()
    {
      // Only the lazy sequence is stored, not its items, so each enumeration of the result runs
      // the CNF conversion again.
      return _clauses ?? (_clauses = GetClausesImplementation());
    }

    protected virtual IEnumerable<List<ClauseLiteral>> GetClausesImplementation()
    {
      // A null Expression yields an empty sequence rather than throwing.
      if (Expression != null)
      {
        foreach (var clause in GetClausesOfExpression())
        {
          yield return clause;
        }
      }
    }

    private IEnumerable<List<ClauseLiteral>> GetClausesOfExpression()
    {
      var toCnfConverter = ToCnfConverterFactory.GetConverter(Expression);

      foreach (var clause in toCnfConverter.GetClauses())
      {
        var list = new List<ClauseLiteral>();

        foreach (var literal in clause)
        {
          list.Add(PreprocessSingleClause(literal));
        }

        yield return list;
      }
    }

    protected virtual ClauseLiteral PreprocessSingleClause(ClauseLiteral clause)
    {
      return clause;
    }
  }
}
