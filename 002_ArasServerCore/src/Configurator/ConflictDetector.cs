using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Finds conflicts of a scope: sets of clause sources (variables, rules, terms missing in the
  /// scope and the condition) whose clauses cannot all hold together. Each conflict is minimal:
  /// without any one of its members the rest can hold. Conflicts are found one after another among
  /// the sources that no earlier conflict holds, so they never share a member; the search stops
  /// when the remaining sources can all hold.
  /// </summary>
  internal sealed class ConflictDetector : IConflictDetector
  {
    private const bool SupportExtendedTermForms = false;

    private readonly Scope _scope;
    private readonly SatBooleanVariableContext _booleanVariableContext = new SatBooleanVariableContext();

    public ConflictDetector(Scope scope)
    {
      _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public IEnumerable<IEnumerable<ClauseSource>> GetConflicts(ExpressionBase expression)
    {
      List<ClauseSource> remainingSources = new ScopeToClauseSourcesConverter(_scope, _booleanVariableContext, SupportExtendedTermForms).GetClauseSources();
      if (expression != null)
      {
        remainingSources.Add(new ExpressionClauseSource(expression, SupportExtendedTermForms));
        remainingSources.AddRange(new MissingTermsHunter(_scope, _booleanVariableContext, SupportExtendedTermForms).GetMissingTermsClauseSources(expression));
      }

      while (!IsSatisfiable(remainingSources))
      {
        List<ClauseSource> conflict = GetMinimalConflict(remainingSources);
        yield return conflict;

        remainingSources = remainingSources.Except(conflict).ToList();
      }
    }

    /// <summary>
    /// Drops the members one by one while the rest still cannot hold.
    /// </summary>
    private List<ClauseSource> GetMinimalConflict(List<ClauseSource> unsatisfiableSources)
    {
      var conflict = new List<ClauseSource>(unsatisfiableSources);
      foreach (ClauseSource source in unsatisfiableSources)
      {
        var withoutSource = conflict.Where(member => !ReferenceEquals(member, source)).ToList();
        if (!IsSatisfiable(withoutSource))
        {
          conflict = withoutSource;
        }
      }

      return conflict;
    }

    private bool IsSatisfiable(IEnumerable<ClauseSource> sources)
    {
      using (var solver = new SatSolver(new MinisatSolver.NET.MinisatSolver()))
      {
        foreach (List<ClauseLiteral> clause in sources.SelectMany(source => source.GetClauses()))
        {
          if (!solver.AddClause(clause, _booleanVariableContext))
          {
            return false;
          }
        }

        return solver.Solve();
      }
    }

    public void Dispose()
    {
    }
  }
}
