/*
 * Enumerates the satisfying combinations of a rule expression with a SAT solver. Init turns the
 * expression into clauses through ExpressionClauseSource, loads them into a SatSolver and
 * snapshots that rules-only state. Each enumeration adds optional condition clauses and then
 * blocking clauses, and restores the snapshot in its finally block, so one instance can serve
 * repeated enumerations. Init must run first, because the snapshot it stores is what every
 * enumeration restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinisatSolver.NET;

namespace Aras.Server.Core.Configurator
{
    internal class ExpressionSolver : IExpressionSolver
    {
        public SatBooleanVariableContext BooleanVariableContext { get; }

        public ExpressionBase Expression { get; private set; }

        /// <summary>
        /// Owns one Minisat instance for the object's lifetime; Dispose releases it along with the
        /// stored snapshot.
        /// </summary>
        private readonly SatSolver _solver = new SatSolver(new MinisatSolver.NET.MinisatSolver());
        /// <summary>
        /// Rules-only solver state captured by Init. It is null until Init runs, and
        /// SatSolver.SetStateSnapshot throws ArgumentNullException on null, so enumerating before
        /// Init fails when the enumeration ends.
        /// </summary>
        private ISolverStateSnapshot _solverStateCondition;

        private bool _isDisposed;

        internal ExpressionSolver()
        {
            BooleanVariableContext = new SatBooleanVariableContext();
        }
        
        public IExpressionSolver Init(ExpressionBase expression)
        {
            Expression = expression;

            // Clauses are added before the snapshot is taken so the snapshot contains the rules; a
            // second Init adds the new expression's clauses on top of the earlier ones, since
            // nothing is cleaned first.
            AddClausesToSolver();
            _solverStateCondition = _solver.CreateStateSnapshot();
            return this;
        }

        private void AddClausesToSolver()
        {
            var expressionClauseSource = new ExpressionClauseSource(Expression, false);

            foreach (var clause in expressionClauseSource.GetClauses())
            {
                _solver.AddClause(clause, BooleanVariableContext);
            }
        }

        /// <summary>
        /// The condition's clauses stay only until the enumeration restores the rules-only state.
        /// </summary>
        public IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables, ExpressionBase additionalCondition)
        {
            // These clauses are added when this method is called, not when the returned sequence
            // is enumerated, because only the overload below is an iterator.
            foreach (var clause in new ExpressionClauseSource(additionalCondition, false).GetClauses())
            {
                _solver.AddClause(clause, BooleanVariableContext);
            }

            return FindAllCombinations(selectVariables);
        }

        public IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables)
        {
            // With a null selection, every non-service boolean in each model is reported and
            // blocked; otherwise only the booleans mapped from the selected variable ids are.
            IList<string> selectVariantBooleanIds = selectVariables != null
                ? BooleanVariableContext.LookupBooleanByOperandLeft(selectVariables.Select(variable =>
                        (ITermOperand)new TermOperandVariable(variable.Id)))
                    .ToList()
                : null;
            try
            {
                while (_solver.Solve())
                {
                    Dictionary<string, bool> foundSolution;
                    if (selectVariantBooleanIds != null)
                    {
                        _solver.Results(selectVariantBooleanIds, out foundSolution);
                    }
                    else
                    {
                        _solver.Results(out foundSolution);
                    }

                    // Only booleans set to true become terms; the false ones only feed the
                    // blocking clause.
                    IEnumerable<string> termBooleanResult = foundSolution.Where(boolean => boolean.Value)
                        .Select(boolean => boolean.Key);
                    yield return BooleanVariableContext.ConvertToTerm(termBooleanResult);

                    // Blocking clause: the OR of each reported boolean with its value flipped. For
                    // example, {a:true, b:false} gives (a=false OR b=true), so the next model must
                    // differ on at least one reported boolean, and Solve returns false once no new
                    // combination is left.
                    IEnumerable<KeyValuePair<string, bool>> setVariantSolution = foundSolution
                        .ToDictionary(variant => variant.Key, variant => !variant.Value);

                    _solver.AddClause(setVariantSolution);
                }
            }
            finally
            {
                // Runs when the loop ends or when the enumerator is disposed early, as on a
                // foreach break, dropping blocking and condition clauses and returning to the
                // state Init captured.
                _solver.SetStateSnapshot(_solverStateCondition);
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ExpressionSolver()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing; the finalizer path releases the same
            // resources.
            if (!_isDisposed)
            {
                _solverStateCondition?.Dispose();
                _solver?.Dispose();
                _isDisposed = true;
            }
        }

        public static IExpressionSolver CreateSolver()
        {
            return new ExpressionSolver();
        }
    }
}
