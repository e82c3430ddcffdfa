using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    internal class ExpressionSetsCalculator
    {
        private readonly IScopeSolver _solver;
        private ExpressionBase _solverConditionState;

        internal ExpressionSetsCalculator(IScopeSolver solver)
        {
            _solver = solver ?? throw new ArgumentNullException(nameof(solver));
        }

        /// <summary>
        /// Intersects sets of expressions with each other.
        /// </summary>
        /// <remarks>
        /// It is important to keep the solver state as it can be changed inside local solver instance in this method.
        /// </remarks>
        internal IEnumerable<IEnumerable<ExpressionSetElement>> CalculateIntersecting(IEnumerable<IEnumerable<ExpressionSetElement>> expressionSets)
        {
            if (expressionSets == null)
            {
                throw new ArgumentNullException(nameof(expressionSets));
            }

            // This method is an iterator, so nothing runs until the first MoveNext. The condition
            // is saved at that point, not when the method is called.
            SaveSolverConditionStateLocally();

            try
            {
                // Only the first scope variable is passed to the search, since the check only
                // needs to know whether any combination exists. With an empty or null scope, null
                // is passed.
                var searchScopeVariable = _solver.Scope?.VariableList.Any() == true
                    ? new List<Variable> { _solver.Scope.VariableList.First() }
                    : null;

                // Generate all possible set-element corteges: ((elem1-set1,elem1-set2,..,elem1-setN), (elem1-set1,elem1-set2,..,elem2-setN), ..., (elemN-set1,elemN-set2,..,elemN-setN))
                var allExpressionCorteges = GetExpressionCorteges(expressionSets);

                foreach (var expressionCortege in allExpressionCorteges)
                {
                    // Creates set-element cortege
                    var expressionLogical = new ExpressionLogical(ExpressionType.AND);
                    expressionLogical.InnerExpressions.AddRange(expressionCortege.Select(element => element.Expression));

                    // A cortege is yielded only when the AND of all its element expressions has at
                    // least one solution.
                    if (_solver.FindAllCombinations(searchScopeVariable, expressionLogical).Any())
                    {
                        yield return expressionCortege;
                    }

                    // If there are no combinations found continue
                }
            }
            finally
            {
                // This runs when enumeration finishes or the enumerator is disposed. If a caller
                // stops early without disposing, the saved condition is never put back.
                RestoreSolverConditionStateFromLocal();
            }
        }

        /// <summary>
        /// Generates all possible set-element corteges.
        /// </summary>
        /// <example>
        /// ((elem1-set1, elem2-set1),
        /// (elem3-set2, elem4-set2)) -> 
        /// ((elem1-set1, elem3-set2),
        /// (elem1-set1, elem4-set2),
        /// (elem2-set1, elem3-set2),
        /// (elem2-set1, elem4-set2))
        /// </example>
        private static IEnumerable<IEnumerable<ExpressionSetElement>> GetExpressionCorteges(IEnumerable<IEnumerable<ExpressionSetElement>> expressionSets)
        {
            var currentSet = expressionSets.FirstOrDefault();
            if (currentSet == null)
            {
                yield break;
            }

            // An empty set would wipe out every cortege, so it is rejected instead of yielding
            // nothing. A null outer sequence or a null first set ends the sequence empty.
            if (!currentSet.Any())
            {
                throw new ArgumentException("Each set must have at least the one element");
            }

            // There are some following sets
            var restSets = expressionSets.Skip(1);

            // Get element corteges of following sets
            var restExpressionCorteges = GetExpressionCorteges(restSets);

            // Let in except last element get corteges even if there are no rest corteges (used in recursive calls)
            var restExpressionCortegesExist = restExpressionCorteges.Any();

            // The result is the cartesian product. Sets of sizes 2, 3 and 2 give 12 corteges, each
            // ordered like the sets.
            foreach (var element in currentSet)
            {
                if (restExpressionCortegesExist)
                {
                    // The rest corteges are lazy and recomputed on every pass, so the input must
                    // be enumerable more than once.
                    foreach (var restExpressionCortege in restExpressionCorteges)
                    {
                        var allExpressionCortege = new List<ExpressionSetElement> { element };
                        allExpressionCortege.AddRange(restExpressionCortege);
                        yield return allExpressionCortege;
                    }
                }
                else
                {
                    // The last set has no following corteges, so each of its elements becomes a
                    // one-element cortege.
                    var allExpressionCortege = new List<ExpressionSetElement> { element };
                    yield return allExpressionCortege;
                }
            }
        }

        private void SaveSolverConditionStateLocally()
        {
            _solverConditionState = _solver.Condition;
        }

        private void RestoreSolverConditionStateFromLocal()
        {
            _solver.Condition = _solverConditionState;
        }
    }
}
