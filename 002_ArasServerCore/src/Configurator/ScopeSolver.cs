/*
 * Enumerates satisfying assignments of a configurator scope with a MiniSat-based SAT solver. The
 * constructor encodes the scope into clauses once per Scope object and keeps solver and
 * boolean-variable snapshots in the scope's keyed cache, so later solvers over the same scope
 * restore them instead of re-encoding. The Condition setter layers a condition on top of that
 * initial state and snapshots it, and FindAllCombinations adds an optional extra condition, yields
 * each solution as terms while blocking it with a new clause, and finally rolls the solver back to
 * the condition or initial snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinisatSolver.NET;

namespace Aras.Server.Core.Configurator
{
	internal class ScopeSolver : IScopeSolver
	{
		public Scope Scope { get; }

		/// <summary>
		/// Each access through the interface wraps the scope in a new ReadOnlyScope.
		/// </summary>
		ReadOnlyScope IScopeSolver.Scope => new ReadOnlyScope(Scope);

		public ExpressionBase Condition
		{
			get => _condition;
			// A new condition first rolls solver and variable context back to the scope-only state
			// when a previous condition was set, drops the old condition snapshot, then adds the
			// new clauses and snapshots that state; null leaves only the scope clauses.
			set
			{
				if (_condition != null)
				{
					_solver.SetStateSnapshot(_solverStateInitial);
					_booleanVariableContext.SetStateSnapshot(_booleanVariableContextStateInitial);
				}

				_solverStateCondition?.Dispose();
				_solverStateCondition = null;

				_condition = value;

				if (_condition != null)
				{
					AddExpressionClausesToSolver(_condition);

					_solverStateCondition = _solver.CreateStateSnapshot();
				}
			}
		}

		/// <summary>
		/// Key under which the encoded scope snapshot is cached on the Scope itself.
		/// </summary>
		private const string ScopeSolverCacheKey2Scope = "scopeSolverCache$Key2Scope";

		private MinisatSolver.NET.ISolverStateSnapshot _solverStateInitial;
		private MinisatSolver.NET.ISolverStateSnapshot _solverStateCondition;

		private readonly SatSolver _solver = new SatSolver(new MinisatSolver.NET.MinisatSolver());
		private readonly SatBooleanVariableContext _booleanVariableContext;
		private ISatBooleanVariableContextStateSnapshot _booleanVariableContextStateInitial;
		private readonly MissingTermsHunter _missingTermsHunter;

		private ExpressionBase _condition;

		private readonly bool _supportExtendedTermForms = false;

		private bool _isDisposed;

		internal ScopeSolver(Scope scope, bool supportExtendedTermForms)
		{
			_booleanVariableContext = new SatBooleanVariableContext();
			Scope = scope ?? throw new ArgumentNullException(nameof(scope));
			_supportExtendedTermForms = supportExtendedTermForms;
			_missingTermsHunter = new MissingTermsHunter(Scope, _booleanVariableContext, _supportExtendedTermForms);

			IKeyedItemCollection<string, object> keyedItemCollection = Scope;

			// A cached entry means the scope was already encoded, so both the solver and the
			// boolean variable context are restored from it and the clause building below is
			// skipped.
			if (keyedItemCollection.TryGetSolverStateSnaphot(ScopeSolverCacheKey2Scope, out ISolverStateSnapshot cachedSolverStateSnaphot))
			{
				SetInitialSolverStateSnapshot(cachedSolverStateSnaphot as ScopeSolverStateSnapshot);

				return;
			}

			// Each clause source of the scope may yield several clauses; all go into the solver
			// through the shared boolean variable context, which maps terms to boolean ids.
			ClausesEncoded scopeClausesEncoded = new ScopeToClauseSourcesConverter(Scope, _booleanVariableContext, _supportExtendedTermForms).GetClauseSources();

			foreach (ClauseSource clauseSource in scopeClausesEncoded)
			{
				foreach (List<ClauseLiteral> clause in clauseSource.GetClauses())
				{
					_solver.AddClause(clause, _booleanVariableContext);
				}
			}

			// The solver and context snapshots are taken at the same point so restoring them gives
			// a matching pair of clauses and boolean ids.
			_solverStateInitial = _solver.CreateStateSnapshot();
			_booleanVariableContextStateInitial = _booleanVariableContext.CreateStateSnapshot();
			cachedSolverStateSnaphot = CreateInitialSolverStateSnapshot();

			keyedItemCollection.AddOrUpdateSolverStateSnaphot(ScopeSolverCacheKey2Scope, cachedSolverStateSnaphot);
		}

		public IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables, ExpressionBase additionalCondition)
		{
			// This runs as soon as FindAllCombinations is called, while the iterator overload
			// below runs only when enumerated; its finally block discards these extra clauses once
			// enumeration ends.
			AddExpressionClausesToSolver(additionalCondition);

			return FindAllCombinations(selectVariables);
		}

		public IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables)
		{
			IList<string> selectVariantBooleanIds = null;

			if (selectVariables != null)
			{
				// Results are restricted to booleans of the selected variables that are also scope
				// named-constant booleans; when none match, results cover every boolean of the
				// solver.
				List<string> variantBooleanIds = _booleanVariableContext.LookupBooleanByOperandLeft(selectVariables.Select(variable=> new TermOperandVariable(variable.Id)))
					.IntersectWithDuplicates(new HashSet<string>(_missingTermsHunter.ScopeNamedConstantsBooleanIds))
					.ToList();

				if (variantBooleanIds.Count > 0)
				{
					selectVariantBooleanIds = variantBooleanIds;
				}
			}

			try
			{
				// Each pass finds one model, yields it and blocks it, so the loop ends when no new
				// assignment remains.
				while (_solver.Solve())
				{
					Dictionary<string, bool> results;
					if (selectVariantBooleanIds != null)
					{
						_solver.Results(selectVariantBooleanIds, out results);
					}
					else
					{
						_solver.Results(out results);
					}


					IEnumerable<KeyValuePair<string, bool>> foundSolutionFiltered;
					if (!_supportExtendedTermForms)
					{
						foundSolutionFiltered = results.Where(boolean => boolean.Value);
					}
					else
					{
						// With && binding tighter than ||, a boolean is kept when it is true and
						// its term compares with a named constant, or when its term compares with
						// a plain constant and has no missing terms, whatever its value.
						foundSolutionFiltered = results.Where(boolean =>
						{
							ExpressionTerm term = _booleanVariableContext.ConvertToTerm(boolean.Key);
							TermOperandType operandType = term.OperandRight.OperandType;

							return boolean.Value && operandType == TermOperandType.NamedConstant
								|| operandType == TermOperandType.Constant && !_missingTermsHunter.GetMissingTerms(term).Any();
						});
					}

					// An empty projection would give an empty blocking clause, so enumeration
					// stops instead.
					if (!foundSolutionFiltered.Any())
					{
						yield break;
					}

					yield return _booleanVariableContext.ConvertToTerm(foundSolutionFiltered.Where(boolean => boolean.Value).Select(boolean => boolean.Key));

					// The blocking clause negates every kept boolean, e.g. {a:true, b:false} adds
					// (not a or b), forcing the next model to differ on at least one of them.
					IEnumerable<KeyValuePair<string, bool>> newClause = foundSolutionFiltered.ToDictionary(variant => variant.Key, variant => !variant.Value);

					_solver.AddClause(newClause);
				}
			}
			finally
			{
				// Runs when enumeration completes or the enumerator is disposed early, removing
				// the blocking clauses and any additional condition.
				_solver.SetStateSnapshot(_solverStateCondition ?? _solverStateInitial);
			}
		}

		/// <summary>
		/// Adds the expression's own clauses, then clauses from the missing terms hunter for the
		/// terms the expression refers to; null adds nothing.
		/// </summary>
		private void AddExpressionClausesToSolver(ExpressionBase expression)
		{
			if (expression == null)
			{
				return;
			}

			ExpressionClauseSource rootClauses = new ExpressionClauseSource(expression, _supportExtendedTermForms);

			foreach (List<ClauseLiteral> clause in rootClauses.GetClauses())
			{
				_solver.AddClause(clause, _booleanVariableContext);
			}

			IEnumerable<MissingTermClauseSource> missingTermsClauseSources = _missingTermsHunter.GetMissingTermsClauseSources(expression);
			foreach (List<ClauseLiteral> clause in missingTermsClauseSources.SelectMany(missingTermSource => missingTermSource.GetClauses()))
			{
				_solver.AddClause(clause, _booleanVariableContext);
			}
		}

		private IScopeSolverStateSnapshot CreateInitialSolverStateSnapshot()
		{
			return new ScopeSolverStateSnapshot(_solverStateInitial, _booleanVariableContextStateInitial);
		}

		private void SetInitialSolverStateSnapshot(IScopeSolverStateSnapshot stateSnapshot)
		{
			// Only the private snapshot type carries both parts needed for restoring, so any other
			// implementation is rejected.
			if (!(stateSnapshot is ScopeSolverStateSnapshot scopeSolverStateSnapshot))
			{
				throw new NotSupportedException("Unsupported state snapshot type");
			}

			_solverStateInitial = scopeSolverStateSnapshot.MinisatSolverStateSnapshot;
			_solver.SetStateSnapshot(_solverStateInitial);
			_booleanVariableContextStateInitial = scopeSolverStateSnapshot.SatBooleanVariableContextStateSnapshot;
			_booleanVariableContext.SetStateSnapshot(_booleanVariableContextStateInitial);
		}

		#region Dispose implementation

		private class ScopeSolverStateSnapshot : IScopeSolverStateSnapshot
		{
			private bool _isDisposed;

			internal MinisatSolver.NET.ISolverStateSnapshot MinisatSolverStateSnapshot { get; }
			internal ISatBooleanVariableContextStateSnapshot SatBooleanVariableContextStateSnapshot { get; }

			internal ScopeSolverStateSnapshot(MinisatSolver.NET.ISolverStateSnapshot minisatSolverStateSnapshot, ISatBooleanVariableContextStateSnapshot satBooleanVariableContextStateSnapshot)
			{
				MinisatSolverStateSnapshot = minisatSolverStateSnapshot;
				SatBooleanVariableContextStateSnapshot = satBooleanVariableContextStateSnapshot;
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			~ScopeSolverStateSnapshot()
			{
				Dispose(false);
			}

			/// <summary>
			/// Only the solver snapshot is disposed here; a second call does nothing.
			/// </summary>
			private void Dispose(bool disposing)
			{
				if (!_isDisposed)
				{
					MinisatSolverStateSnapshot.Dispose();


					_isDisposed = true;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~ScopeSolver()
		{
			Dispose(false);
		}

		/// <summary>
		/// The condition snapshot and solver are disposed here; the initial snapshot is left alone,
		/// and the wrapper cached on the Scope still references it.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				_solverStateCondition?.Dispose();

				_solver?.Dispose();

				_isDisposed = true;
			}
		}
		#endregion
	}
}
