/*
 * Minimizes a logical expression with a Quine–McCluskey style procedure and rebuilds it as a sum
 * of products. GetMinimizedExpression runs the steps in order. It lists the distinct terms and
 * turns each combination returned by ExpressionSolver into a row of "1"/"0" strings. It groups
 * those rows by their count of ones, then merges rows that differ in one position into "-"
 * patterns until a pass changes nothing. Finally it picks the patterns that alone cover some row,
 * adds a greedy choice for the remaining rows, and turns each chosen pattern into an AND of terms
 * or negated terms under a single OR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    internal class ExpressionMinimizer
    {
        /// <summary>
        /// The constructor rejects null, so this is never null once the object exists; only
        /// GetTruthTable and GetMinimizedExpression read it.
        /// </summary>
        public ExpressionBase Expression { get; }

        internal ExpressionMinimizer(ExpressionBase expression)
        {
            Expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        internal ExpressionLogical GetMinimizedExpression()
        {
            // A single term gives a one-column table. Any other expression is read as an
            // ExpressionLogical, and its deduplicated inner terms fix the column order used by
            // every row and later by GetExpressionFromImplicants.
            var uniqueTerms = Expression.ExpressionType != ExpressionType.Term
                ? (Expression as ExpressionLogical).InnerTerms.Distinct().ToList()
                : new List<ExpressionTerm>() { Expression as ExpressionTerm };

            var truthTable = GetTruthTable(uniqueTerms);

            var mintermsTable = GroupMintermsByTrueValue(truthTable);

            // The groups left when merging stops are flattened into one list, and positions in
            // this list are the implicant indexes used by the cover step. For terms A,B and rows
            // 01 and 11, this list is the single pattern -1.
            var simpleImplicants = GetCombinedTable(mintermsTable)
                                        .SelectMany(group => group.Value)
                                        .ToList();

            var indexesForExpressionMinimization = GetImplicantsIndexesForMinimizedExpression(mintermsTable, simpleImplicants);

            // If the solver found no combinations, every table is empty, no index is chosen and
            // the result is an OR with no children.
            return GetExpressionFromImplicants(uniqueTerms, simpleImplicants, indexesForExpressionMinimization);
        }

        private List<List<string>> GetTruthTable(List<ExpressionTerm> uniqueTerms)
        {
            var truthTableValues = new List<List<string>>();
            // All combinations are read inside the using block because the solver is disposed when
            // it ends.
            using (var solver = ExpressionSolver.CreateSolver())
            {
                // Init must run before FindAllCombinations so the solver works on this instance's
                // Expression.
                solver.Init(Expression);
                foreach (var result in solver.FindAllCombinations())
                {
                    var combinationTerms = result.ToList();
                    // Each column is "1" when that term appears in the combination and "0"
                    // otherwise; with terms A,B,C and combination {A,C} the row is 1,0,1.
                    var truthTableRow = uniqueTerms.Select(term => combinationTerms.Contains(term) ? "1" : "0")
                                                    .ToList();
                    truthTableValues.Add(truthTableRow);
                }
            }
            return truthTableValues;
        }

        /// <summary>
        /// Rows are keyed by their count of "1" values as an invariant-culture string, so row 1,0,1
        /// goes under "2". Keys appear in the order each count first occurs, and
        /// GetImplicantsIndexesForMinimizedExpression relies on that order when it builds its
        /// header.
        /// </summary>
        private static Dictionary<string, List<List<string>>> GroupMintermsByTrueValue(List<List<string>> truthTable)
        {
            var mintermsTable = new Dictionary<string, List<List<string>>>();
            foreach (var truthTableRow in truthTable)
            {
                var trueValuesCount = truthTableRow.Count(minTerm => minTerm == "1").ToString(CultureInfo.InvariantCulture);
                if (!mintermsTable.ContainsKey(trueValuesCount))
                {
                    mintermsTable.Add(trueValuesCount, new List<List<string>>());
                }
                mintermsTable[trueValuesCount].Add(truthTableRow);
            }
            return mintermsTable;
        }

        /// <summary>
        /// Repeats merge passes over the grouped rows until a pass yields a table identical to its
        /// input, and returns that stable table. An empty input skips both loops, compares equal to
        /// an empty result and comes back empty.
        /// </summary>
        private static Dictionary<string, List<List<string>>> GetCombinedTable(Dictionary<string, List<List<string>>> mintermsTable)
        {
            // The stack never holds more than one table: each pass pops one and pushes its result
            // only when something changed.
            var stackOfGroupedMinterms = new Stack<Dictionary<string, List<List<string>>>>();
            // Groups are sorted by key string so that CombineMintermsLevels can treat every group
            // after a given one as a later group.
            var groupedMinterms = mintermsTable.OrderBy(minterm => minterm.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            stackOfGroupedMinterms.Push(groupedMinterms);

            var currentTable = new Dictionary<string, List<List<string>>>();
            while (stackOfGroupedMinterms.Count > 0)
            {
                currentTable = stackOfGroupedMinterms.Pop();
                var intermediateTable = new Dictionary<string, List<List<string>>>();

                // Adds whatever the given combine function returns for one group into
                // intermediateTable, appending to a key that an earlier call already created.
                Action<int, Func<Dictionary<string, List<List<string>>>, int, Dictionary<string, List<List<string>>>>> CombineLevelIteration =
                    delegate (int groupIndex, Func<Dictionary<string, List<List<string>>>, int, Dictionary<string, List<List<string>>>> CombineLevels)
                    {
                        var combinedLevels = CombineLevels(currentTable, groupIndex);
                        foreach (var combinedLevel in combinedLevels)
                        {
                            if (!intermediateTable.ContainsKey(combinedLevel.Key))
                            {
                                intermediateTable.Add(combinedLevel.Key, new List<List<string>>());
                            }
                            intermediateTable[combinedLevel.Key].AddRange(combinedLevel.Value);
                        }
                    };

                // Every group except the last is merged against all groups after it.
                for (var groupedMintermRowIndex = 0; groupedMintermRowIndex < currentTable.Count - 1; groupedMintermRowIndex++)
                {
                    CombineLevelIteration(groupedMintermRowIndex, CombineMintermsLevels);
                }
                if (currentTable.Count > 0)
                {
                    // The last group has no later groups; it only keeps the rows that cannot merge
                    // with any earlier row.
                    CombineLevelIteration(currentTable.Count - 1, CombineLastLevel);
                }

                // A pass that reproduces its input ends the loop, and currentTable then holds the
                // result.
                if (!IsAllTermsCombined(currentTable, intermediateTable))
                {
                    stackOfGroupedMinterms.Push(intermediateTable);
                }
            }
            return currentTable;
        }

        /// <summary>
        /// Returns true only when both tables have the same keys in the same enumeration order and
        /// the same rows in the same order, which means a merge pass changed nothing.
        /// </summary>
        private static bool IsAllTermsCombined(Dictionary<string, List<List<string>>> currentTable, Dictionary<string, List<List<string>>> intermediateTable)
        {
            if (currentTable.Count != intermediateTable.Count)
            {
                return false;
            }

            for (var groupIndex = 0; groupIndex < currentTable.Count; groupIndex++)
            {
                var currentGroupedMintermRow = currentTable.ElementAt(groupIndex);
                var intermediateGroupedMintermRow = intermediateTable.ElementAt(groupIndex);
                if (currentGroupedMintermRow.Key != intermediateGroupedMintermRow.Key ||
                    currentGroupedMintermRow.Value.Count != intermediateGroupedMintermRow.Value.Count)
                {
                    return false;
                }

                for (int mintermItemIndex = 0; mintermItemIndex < currentGroupedMintermRow.Value.Count; mintermItemIndex++)
                {
                    var currentGroupedMintermRowItem = currentGroupedMintermRow.Value.ElementAt(mintermItemIndex);
                    var intermediateGroupedMintermRowItem = intermediateGroupedMintermRow.Value.ElementAt(mintermItemIndex);
                    if (!currentGroupedMintermRowItem.SequenceEqual(intermediateGroupedMintermRowItem))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the next-pass rows for one group. Each row is compared with every row in all
        /// later groups, not only the adjacent one. Each pair that differs in exactly one position
        /// adds a merged row under this group's key.
        /// </summary>
        private static Dictionary<string, List<List<string>>> CombineMintermsLevels(Dictionary<string, List<List<string>>> groupedMintermsTable, int groupedMintermRowIndex)
        {
            var firstGroupedMintermRow = groupedMintermsTable.ElementAt(groupedMintermRowIndex);
            var firstGroupedMintermRowMinterms = firstGroupedMintermRow.Value;
            var firstGroupedMintermRowKey = firstGroupedMintermRow.Key;

            var intermediateGroupedMinterms = new Dictionary<string, List<List<string>>> { { firstGroupedMintermRowKey, new List<List<string>>() } };
            var secondGroupedMintermRowIndex = 0;

            // Finds this group's position; the index just past it is where the later groups begin.
            for (; secondGroupedMintermRowIndex < groupedMintermsTable.Count; secondGroupedMintermRowIndex++)
            {
                if (groupedMintermsTable.ElementAt(secondGroupedMintermRowIndex).Key == firstGroupedMintermRowKey)
                {
                    secondGroupedMintermRowIndex++;
                    break;
                }
            }

            var groupedMintermsTableCount = groupedMintermsTable.Count;
            foreach (var firstMinterm in firstGroupedMintermRowMinterms)
            {
                var isFoundFlag = false;
                var secondStartIndex = secondGroupedMintermRowIndex;

                var firstMintermDoesNotMatterPositions = GetDoesNotMatterPositionsTermPositions(firstMinterm);

                for (var secondEndIndex = secondStartIndex; secondEndIndex < groupedMintermsTableCount; secondEndIndex++)
                {
                    foreach (var secondMinterm in groupedMintermsTable.ElementAt(secondEndIndex).Value)
                    {
                        var secondMintermDoesNotMatterPositions = GetDoesNotMatterPositionsTermPositions(secondMinterm);

                        // Only rows with "-" in the same positions can merge, so differences can
                        // only occur between "0" and "1".
                        if (firstMintermDoesNotMatterPositions.SequenceEqual(secondMintermDoesNotMatterPositions))
                        {
                            var differencesCount = 0;
                            var newCombinedMinterm = new List<string>();
                            // For example, 0-1 and 0-0 differ only at the last position and give
                            // 0--.
                            for (var termIndex = 0; termIndex < secondMinterm.Count; termIndex++)
                            {
                                var secondMintermTerm = secondMinterm.ElementAt(termIndex);
                                if (secondMintermTerm != firstMinterm.ElementAt(termIndex))
                                {
                                    differencesCount++;
                                    newCombinedMinterm.Add("-");
                                }
                                else
                                {
                                    newCombinedMinterm.Add(secondMintermTerm);
                                }
                                // After a second difference the pair cannot merge, so the partly
                                // built row is dropped.
                                if (differencesCount > 1)
                                {
                                    break;
                                }
                            }
                            if (differencesCount == 1)
                            {
                                intermediateGroupedMinterms[firstGroupedMintermRowKey].Add(newCombinedMinterm);
                                isFoundFlag = true;
                            }
                        }
                    }
                }
                // A row that merged with nothing later is carried to the next pass unchanged, as
                // long as there are later groups.
                if (!isFoundFlag && secondStartIndex < groupedMintermsTableCount)
                {
                    intermediateGroupedMinterms[firstGroupedMintermRowKey].Add(firstMinterm);
                }
            }
            // An empty dictionary is returned so that GetCombinedTable adds no empty key, which
            // would make the table differ from the next pass.
            return intermediateGroupedMinterms[firstGroupedMintermRowKey].Count > 0
                ? intermediateGroupedMinterms
                : new Dictionary<string, List<List<string>>>(); // empty dictionary for not adding to common collection in GetCombinedTable func
        }

        /// <summary>
        /// Filters the last group. A row is kept only if no earlier row with the same "-" positions
        /// differs from it in exactly one position. A row that can merge is dropped because the
        /// earlier group's pass already produced the merged row.
        /// </summary>
        private static Dictionary<string, List<List<string>>> CombineLastLevel(Dictionary<string, List<List<string>>> groupedMintermsTable, int groupedMintermRowIndex)
        {
            var lastGroupedMintermRow = groupedMintermsTable.ElementAt(groupedMintermRowIndex);
            var intermediateGroupedMinterms = new Dictionary<string, List<List<string>>>() { { lastGroupedMintermRow.Key, new List<List<string>>() } };
            foreach (var lastGroupMintermTableMinterm in lastGroupedMintermRow.Value)
            {
                var isFoundFlag = false;
                var lastGroupMintermTableMintermDoesNotMatterPosition = GetDoesNotMatterPositionsTermPositions(lastGroupMintermTableMinterm);
                for (var groupIndex = 0; groupIndex < groupedMintermsTable.Count - 1; groupIndex++)
                {
                    var groupedMintermsTableItem = groupedMintermsTable.ElementAt(groupIndex);
                    foreach (var groupedMintermItem in groupedMintermsTableItem.Value)
                    {
                        var groupedMintermItemDoesNotMatterPosition = GetDoesNotMatterPositionsTermPositions(groupedMintermItem);
                        if (lastGroupMintermTableMintermDoesNotMatterPosition.SequenceEqual(groupedMintermItemDoesNotMatterPosition))
                        {
                            var differencesCount = 0;
                            for (int mintermTermIndex = 0; mintermTermIndex < groupedMintermItem.Count; mintermTermIndex++)
                            {
                                if (groupedMintermItem.ElementAt(mintermTermIndex) != lastGroupMintermTableMinterm.ElementAt(mintermTermIndex))
                                {
                                    differencesCount++;
                                    if (differencesCount > 1)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (differencesCount == 1)
                            {
                                isFoundFlag = true;
                                break;
                            }
                        }
                    }
                    // One match is enough to drop the row, so the search over the remaining groups
                    // stops.
                    if (isFoundFlag) 
                    {
                        break; 
                    }
                }
                if (!isFoundFlag)
                {
                    intermediateGroupedMinterms[lastGroupedMintermRow.Key].Add(lastGroupMintermTableMinterm);
                }
            }

            return intermediateGroupedMinterms[lastGroupedMintermRow.Key].Count > 0
                ? intermediateGroupedMinterms
                : new Dictionary<string, List<List<string>>>(); // empty dictionary for not adding to common collection in GetCombinedTable func
        }

        /// <summary>
        /// Returns the positions holding "-"; for 1-0- that is [1, 3].
        /// </summary>
        private static List<int> GetDoesNotMatterPositionsTermPositions(List<string> minterm)
        {
            var doesNotMatterPositions = new List<int>();
            for (int i = 0; i < minterm.Count; i++)
            {
                if (minterm.ElementAt(i) == "-")
                {
                    doesNotMatterPositions.Add(i);
                }
            }
            return doesNotMatterPositions;
        }

        /// <summary>
        /// Positions in the header list are the original rows, in the order they were first
        /// grouped. The returned list gives first the implicants that are the only cover for some
        /// row, then the greedy picks for rows those leave uncovered.
        /// </summary>
        private static List<int> GetImplicantsIndexesForMinimizedExpression(Dictionary<string, List<List<string>>> groupedMintermsTable, List<List<string>> simpleImplicants)
        {
            var implicantsHeader = groupedMintermsTable.SelectMany(group => group.Value).ToList();
            var headerTermIndexes = Enumerable.Range(0, implicantsHeader.Count).ToList();
            var absorptions = GetAllAbsorptions(simpleImplicants, implicantsHeader, headerTermIndexes);
            var coreImplicants = GetCoreImplicants(absorptions);
            var indexesUsedInCoreImplicants = new List<int>(coreImplicants.Keys);
            // These are header rows that none of the essential implicants covers.
            var notAbsorbed = headerTermIndexes.Except(coreImplicants.Values.SelectMany(headerTermIndex => headerTermIndex).Distinct()).ToList();
            indexesUsedInCoreImplicants.AddRange(GetNotCoreImplicants(notAbsorbed, absorptions));
            return indexesUsedInCoreImplicants;
        }

        /// <summary>
        /// Find all absorptions of simple implicants for minimal cover problem
        /// </summary>
        private static Dictionary<int, List<int>> GetAllAbsorptions(List<List<string>> simpleImplicants, List<List<string>> implicantsHeader, List<int> headerTermIndexes)
        {
            // An implicant covers a row when every non "-" position matches, so -1 covers 01 and
            // 11 but not 10. Every implicant gets an entry, even one that covers nothing.
            var absorptions = new Dictionary<int, List<int>>();
            for (int simpleImplicantIndex = 0; simpleImplicantIndex < simpleImplicants.Count; simpleImplicantIndex++)
            {
                var simpleImplicant = simpleImplicants.ElementAt(simpleImplicantIndex);
                absorptions.Add(simpleImplicantIndex, new List<int>());
                foreach (var minTermsIndex in headerTermIndexes)
                {
                    var isImplicantIntegratedFlag = true;
                    var implicantHeaderTerm = implicantsHeader.ElementAt(minTermsIndex);
                    for (int termIndex = 0; termIndex < simpleImplicant.Count; termIndex++)
                    {
                        var simpleImplicantTerm = simpleImplicant.ElementAt(termIndex);
                        var implicantHeaderTermItem = implicantHeaderTerm.ElementAt(termIndex);
                        if (simpleImplicantTerm != "-" && simpleImplicantTerm != implicantHeaderTermItem)
                        {
                            isImplicantIntegratedFlag = false;
                            break;
                        }
                    }
                    if (isImplicantIntegratedFlag)
                    {
                        absorptions[simpleImplicantIndex].Add(minTermsIndex);
                    }
                }
            }
            return absorptions;
        }

        /// <summary>
        /// Find all core implicants from possible absorptions
        /// </summary>
        private static Dictionary<int, List<int>> GetCoreImplicants(
            Dictionary<int, List<int>> absorptions)
        {
            var coreImplicants = new Dictionary<int, List<int>>();
            foreach (var absorption in absorptions)
            {
                foreach (var termIndex in absorption.Value)
                {
                    // An implicant is essential when some row it covers is covered by no other
                    // implicant. Two identical implicants therefore never count as essential for
                    // the rows they share.
                    var isFoundAnyCoreImplicant = absorptions.Where(absorptionForCheck => absorptionForCheck.Key != absorption.Key)
                                                            .Any(absorptionForCheck => absorptionForCheck.Value.Any(headerTermIndex => headerTermIndex == termIndex));
                    if (!isFoundAnyCoreImplicant)
                    {
                        coreImplicants.Add(absorption.Key, absorption.Value);
                        // Stopping at the first such row adds the implicant only once.
                        break;
                    }
                }
            }
            return coreImplicants;
        }

        /// <summary>
        /// Find minimal implicants, which not integrated in core implicants
        /// </summary>
        private static List<int> GetNotCoreImplicants(List<int> notAbsorbed, Dictionary<int, List<int>> absorptions)
        {
            // Greedily picks the implicant covering the most rows still uncovered; because the
            // comparison is strict, a tie goes to the first such implicant in dictionary order.
            var indexes = new List<int>();
            if (notAbsorbed.Count > 0)
            {
                var maxIntersectionsCount = -1;
                var minimalAbsorptionKey = -1;
                foreach (var absorption in absorptions)
                {
                    var intersection = absorption.Value.Intersect(notAbsorbed).ToList();
                    if (intersection.Count != 0 && maxIntersectionsCount < intersection.Count)
                    {
                        minimalAbsorptionKey = absorption.Key;
                        maxIntersectionsCount = intersection.Count;
                    }
                }
                // If no implicant covers any remaining row, nothing is added and the recursion
                // ends.
                if (minimalAbsorptionKey != -1)
                {
                    indexes.Add(minimalAbsorptionKey);
                    // Recursion runs only when rows remain. notAbsorbed is shrunk in place, so the
                    // caller's list changes. For example, with uncovered {0,2,3}, an implicant
                    // covering {2,3} is picked first, then one covering {0}.
                    if (maxIntersectionsCount != notAbsorbed.Count)
                    {
                        notAbsorbed.RemoveAll(toRemove => absorptions[minimalAbsorptionKey].Contains(toRemove));
                        indexes.AddRange(GetNotCoreImplicants(notAbsorbed, absorptions));
                    }
                }
            }
            return indexes;
        }

        /// <summary>
        /// Create simplified ExpressionLogical
        /// </summary>
        private static ExpressionLogical GetExpressionFromImplicants(List<ExpressionTerm> uniqueTerms, List<List<string>> simpleImplicants, List<int> indexesForMinimization)
        {
            // Each chosen implicant becomes an AND child of this OR; with terms A,B,C the
            // implicant 1,-,0 becomes AND(A, NOT(C)).
            var resultExpression = new ExpressionLogical(ExpressionType.OR);
            var uniqueTermsCount = uniqueTerms.Count;
            foreach (var index in indexesForMinimization)
            {
                var innerExpression = new ExpressionLogical(ExpressionType.AND);
                var currentSimpleImplicant = simpleImplicants.ElementAt(index);
                for (int termIndex = 0; termIndex < uniqueTermsCount; termIndex++)
                {
                    var implicantTerm = currentSimpleImplicant.ElementAt(termIndex);
                    // A "-" matches no case, so that term is left out of the AND; an all "-"
                    // implicant gives an AND with no children.
                    switch (implicantTerm)
                    {
                        case "1":
                            innerExpression.InnerExpressions.Add(uniqueTerms.ElementAt(termIndex));
                            break;
                        case "0":
                            var notExpression = new ExpressionLogical(ExpressionType.NOT);
                            notExpression.InnerExpressions.Add(uniqueTerms.ElementAt(termIndex));
                            innerExpression.InnerExpressions.Add(notExpression);
                            break;
                    }
                }
                resultExpression.InnerExpressions.Add(innerExpression);
            }
            return resultExpression;
        }
    }
}
