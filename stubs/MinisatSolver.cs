// Stand-in for the MinisatSolver.NET package (a .NET binding of a CDCL SAT solver), which NuGet
// does not serve. It holds only the members that the configurator's SatSolver calls, and solves for
// real: clauses of named boolean literals in, satisfiable or not and a model out, by DPLL with unit
// propagation. Variables are strings; a literal is a (name, value) pair.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinisatSolver.NET
{
    public interface ISolverStateSnapshot : IDisposable
    {
    }

    public interface IMinisatSolver : IDisposable
    {
        bool AddClause(IEnumerable<KeyValuePair<string, bool>> clause);
        bool AddSingleClause(string var, bool value);
        void Clean();
        IMinisatSolver Clone();
        void ConfictClause(out Dictionary<string, bool> clause);
        ISolverStateSnapshot CreateStateSnapshot();
        bool FindAllDecisions(out List<Dictionary<string, bool>> decisions);
        bool FindDecisions(out List<Dictionary<string, bool>> decisions, int countDecisions);
        bool PartialSolve(IEnumerable<KeyValuePair<string, bool>> clause, out Dictionary<string, bool> result);
        bool Results(out Dictionary<string, bool> stringArray);
        bool Results(IList<string> selectListOfStrings, out Dictionary<string, bool> stringArray);
        void SetStateSnapshot(ISolverStateSnapshot state);
        bool Simplify();
        bool Solve();
    }

    public class MinisatSolver : IMinisatSolver
    {
        private List<KeyValuePair<string, bool>[]> _clauses = new List<KeyValuePair<string, bool>[]>();
        private List<string> _variables = new List<string>();
        private Dictionary<string, bool> _model;
        private Dictionary<string, bool> _conflict = new Dictionary<string, bool>();

        private sealed class Snapshot : ISolverStateSnapshot
        {
            internal List<KeyValuePair<string, bool>[]> Clauses;
            internal List<string> Variables;

            public void Dispose()
            {
            }
        }

        public bool AddClause(IEnumerable<KeyValuePair<string, bool>> clause)
        {
            var literals = clause.Distinct().ToArray();
            foreach (var literal in literals.Where(literal => !_variables.Contains(literal.Key)))
            {
                _variables.Add(literal.Key);
            }

            // A clause that holds a literal and its negation is always true.
            if (literals.Any(literal => literals.Contains(new KeyValuePair<string, bool>(literal.Key, !literal.Value))))
            {
                return true;
            }

            _clauses.Add(literals);
            return literals.Length > 0 && Simplify();
        }

        public bool AddSingleClause(string var, bool value)
        {
            return AddClause(new[] { new KeyValuePair<string, bool>(var, value) });
        }

        public void Clean()
        {
            _clauses = new List<KeyValuePair<string, bool>[]>();
            _variables = new List<string>();
            _model = null;
            _conflict = new Dictionary<string, bool>();
        }

        public IMinisatSolver Clone()
        {
            var clone = new MinisatSolver();
            clone.SetStateSnapshot(CreateStateSnapshot());
            return clone;
        }

        public void ConfictClause(out Dictionary<string, bool> clause)
        {
            clause = new Dictionary<string, bool>(_conflict);
        }

        public ISolverStateSnapshot CreateStateSnapshot()
        {
            return new Snapshot { Clauses = new List<KeyValuePair<string, bool>[]>(_clauses), Variables = new List<string>(_variables) };
        }

        public void SetStateSnapshot(ISolverStateSnapshot state)
        {
            var snapshot = state as Snapshot ?? throw new NotSupportedException("Unsupported state snapshot type");
            _clauses = new List<KeyValuePair<string, bool>[]>(snapshot.Clauses);
            _variables = new List<string>(snapshot.Variables);
            _model = null;
        }

        public bool FindAllDecisions(out List<Dictionary<string, bool>> decisions)
        {
            return FindDecisions(out decisions, int.MaxValue);
        }

        public bool FindDecisions(out List<Dictionary<string, bool>> decisions, int countDecisions)
        {
            decisions = new List<Dictionary<string, bool>>();
            var search = (MinisatSolver)Clone();
            while (decisions.Count < countDecisions && search.Solve())
            {
                decisions.Add(search._model);
                search._clauses.Add(search._model.Select(value => new KeyValuePair<string, bool>(value.Key, !value.Value)).ToArray());
            }

            return decisions.Count > 0;
        }

        /// <summary>
        /// Solves under the given literals as assumptions; when they cannot hold together, the
        /// conflict clause names the assumptions that fail (negated), as few as are needed.
        /// </summary>
        public bool PartialSolve(IEnumerable<KeyValuePair<string, bool>> clause, out Dictionary<string, bool> result)
        {
            var assumptions = clause.ToList();
            _conflict = new Dictionary<string, bool>();
            if (SolveUnder(assumptions, out result))
            {
                _model = result;
                return true;
            }

            _model = null;
            foreach (var assumption in assumptions.ToList())
            {
                var without = assumptions.Where(literal => !literal.Equals(assumption)).ToList();
                if (!SolveUnder(without, out _))
                {
                    assumptions = without;
                }
            }

            _conflict = assumptions.GroupBy(literal => literal.Key).ToDictionary(group => group.Key, group => !group.First().Value);
            return false;
        }

        public bool Results(out Dictionary<string, bool> stringArray)
        {
            stringArray = _model == null ? null : new Dictionary<string, bool>(_model);
            return _model != null;
        }

        public bool Results(IList<string> selectListOfStrings, out Dictionary<string, bool> stringArray)
        {
            stringArray = _model?.Where(value => selectListOfStrings.Contains(value.Key)).ToDictionary(value => value.Key, value => value.Value);
            return _model != null;
        }

        /// <summary>
        /// False when unit propagation alone shows the clauses cannot all hold.
        /// </summary>
        public bool Simplify()
        {
            return Propagate(new Dictionary<string, bool>());
        }

        public bool Solve()
        {
            _conflict = new Dictionary<string, bool>();
            SolveUnder(new List<KeyValuePair<string, bool>>(), out _model);
            return _model != null;
        }

        public void Dispose()
        {
        }

        private bool SolveUnder(List<KeyValuePair<string, bool>> assumptions, out Dictionary<string, bool> model)
        {
            model = null;
            var assignment = new Dictionary<string, bool>();
            foreach (var assumption in assumptions)
            {
                if (assignment.TryGetValue(assumption.Key, out var value) && value != assumption.Value)
                {
                    return false;
                }

                assignment[assumption.Key] = assumption.Value;
            }

            if (!Search(assignment))
            {
                return false;
            }

            // Variables that no clause forces are reported as false.
            model = _variables.Concat(assignment.Keys).Distinct().ToDictionary(name => name, name => assignment.TryGetValue(name, out var value) && value);
            return true;
        }

        private bool Search(Dictionary<string, bool> assignment)
        {
            if (!Propagate(assignment))
            {
                return false;
            }

            var free = _variables.FirstOrDefault(name => !assignment.ContainsKey(name));
            if (free == null)
            {
                return true;
            }

            foreach (var value in new[] { true, false })
            {
                var branch = new Dictionary<string, bool>(assignment) { [free] = value };
                if (Search(branch))
                {
                    foreach (var pair in branch)
                    {
                        assignment[pair.Key] = pair.Value;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assigns the literal of every clause that has only one left open; false on a clause whose
        /// literals are all false.
        /// </summary>
        private bool Propagate(Dictionary<string, bool> assignment)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var clause in _clauses)
                {
                    if (clause.Any(literal => assignment.TryGetValue(literal.Key, out var value) && value == literal.Value))
                    {
                        continue;
                    }

                    var open = clause.Where(literal => !assignment.ContainsKey(literal.Key)).Take(2).ToList();
                    if (open.Count == 0)
                    {
                        return false;
                    }

                    if (open.Count == 1)
                    {
                        assignment[open[0].Key] = open[0].Value;
                        changed = true;
                    }
                }
            }

            return true;
        }
    }
}
