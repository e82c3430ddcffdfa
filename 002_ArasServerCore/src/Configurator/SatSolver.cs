/*
 * Wraps an IMinisatSolver and forwards most calls unchanged, while tracking which solver booleans
 * come from service literals so they are hidden from results. AddClause with a boolean variable
 * context converts expression literals into named booleans and records the service ones; both
 * Results overloads then strip those names. The tracked set travels with the solver state:
 * snapshots, clones and restores each carry their own copy, and Clean clears it together with the
 * solver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinisatSolver.NET;

namespace Aras.Server.Core.Configurator
{
    internal class SatSolver : IMinisatSolver
    {
        /// <summary>
        /// Inner solver that calls are delegated to; Dispose disposes it.
        /// </summary>
        protected IMinisatSolver solver;

        /// <summary>
        /// Names of booleans produced by service literals, which filtered results leave out. It
        /// grows only through the context-aware AddClause.
        /// </summary>
        private HashSet<string> _complementaryTermBooleanIds = new HashSet<string>();

        internal SatSolver(IMinisatSolver solver)
        {
            this.solver = solver;
        }

        /// <summary>
        /// Used by Clone, so the copy gets its own set rather than sharing the original's.
        /// </summary>
        private SatSolver(IMinisatSolver solver, HashSet<string> complementaryTermBooleanIds) : this(solver)
        {
            _complementaryTermBooleanIds = complementaryTermBooleanIds;
        }

        /// <summary>
        /// Raw name/value pairs are passed straight through; their booleans are never recorded as
        /// service ones.
        /// </summary>
        public bool AddClause(IEnumerable<KeyValuePair<string, bool>> clause)
        {
            return this.solver.AddClause(clause);
        }

        public bool AddClause(List<ClauseLiteral> clause, SatBooleanVariableContext booleanVariableContext)
        {
            var convertedClause = new List<KeyValuePair<string, bool>>();
            // Each literal's value is !IsNegated, so a negated literal x becomes (x, false). A
            // service literal is recorded before the clause is added, even if the inner AddClause
            // then returns false.
            clause.ForEach(clauseLiteral =>
            {
                string booleanVariable = booleanVariableContext.ConvertToBoolean(clauseLiteral.Literal);
                if (clauseLiteral.IsService)
                {
                    _complementaryTermBooleanIds.Add(booleanVariable);
                }

                convertedClause.Add(new KeyValuePair<string, bool>(booleanVariable, !clauseLiteral.IsNegated));
            });

            return this.solver.AddClause(convertedClause);
        }

        public bool AddSingleClause(string var, bool value)
        {
            return this.solver.AddSingleClause(var, value);
        }

        public void Clean()
        {
            _complementaryTermBooleanIds.Clear();
            this.solver.Clean();
        }

        public IMinisatSolver Clone()
        {
            // The set is copied so later clauses on either solver do not change the other's
            // filtering.
            return new SatSolver(this.solver.Clone(), new HashSet<string>(_complementaryTermBooleanIds));
        }

        public void ConfictClause(out Dictionary<string, bool> clause)
        {
            this.solver.ConfictClause(out clause);
        }


        public ISolverStateSnapshot CreateStateSnapshot()
        {
            // The set is copied into the snapshot so that service names recorded later do not
            // carry into a restored state.
            return
                new SatSolverStateSnapshot(this.solver.CreateStateSnapshot(),
                    new HashSet<string>(_complementaryTermBooleanIds));
        }

        public bool FindAllDecisions(out List<Dictionary<string, bool>> decisions)
        {
            return this.solver.FindAllDecisions(out decisions);
        }

        public bool FindDecisions(out List<Dictionary<string, bool>> decisions, int countDecisions)
        {
            return this.solver.FindDecisions(out decisions, countDecisions);
        }

        public bool PartialSolve(IEnumerable<KeyValuePair<string, bool>> clause, out Dictionary<string, bool> result)
        {
            return this.solver.PartialSolve(clause, out result);
        }

        public bool Results(out Dictionary<string, bool> stringArray)
        {
            // On false, the inner output is returned as it is, without filtering.
            if (this.solver.Results(out stringArray))
            {
                stringArray = FilterSolverResults(stringArray);
                return true;
            }

            return false;
        }

        public bool Results(IList<string> selectListOfStrings, out Dictionary<string, bool> stringArray)
        {
            if (this.solver.Results(selectListOfStrings, out stringArray))
            {
                stringArray = FilterSolverResults(stringArray);
                return true;
            }

            return false;
        }

        public void SetStateSnapshot(ISolverStateSnapshot state)
        {
            if (state is null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // A snapshot of another type carries no service set, so the set is reset to empty
            // after the inner state is restored.
            if (!(state is SatSolverStateSnapshot satState))
            {
                this.solver.SetStateSnapshot(state);
                _complementaryTermBooleanIds = new HashSet<string>();
                return;
            }

            this.solver.SetStateSnapshot(satState.SolverStateSnapshot);
            // Copied again so the same snapshot can be restored many times, as ExpressionSolver
            // does after each enumeration.
            _complementaryTermBooleanIds = new HashSet<string>(satState.ComplementaryTermBooleanIds);
        }

        public bool Simplify()
        {
            return this.solver.Simplify();
        }

        public bool Solve()
        {
            return this.solver.Solve();
        }

        public void Dispose()
        {
            this.solver.Dispose();
        }

        private Dictionary<string, bool> FilterSolverResults(Dictionary<string, bool> stringArray)
        {
            // Builds a new dictionary without the service names; for example {a:true, s:false}
            // with s tracked gives {a:true}.
            return stringArray.Where(boolean => !_complementaryTermBooleanIds.Contains(boolean.Key))
                .ToDictionary(boolean => boolean.Key, boolean => boolean.Value);
        }
    }
}
