/*
 * Rewrites a configurator expression into clauses in conjunctive normal form, where each clause is
 * a list of possibly negated terms. GetClauses resets the shared state and first lowers
 * IMPLICATION, NOT and the ExactlyOne, AtLeastOne and AtMostOne operators into flattened AND, OR,
 * terms and negated terms. It then replaces nested AND and OR leaves with fresh terms and finally
 * walks the result to emit clauses. Side clauses produced during these steps are appended to
 * _clauseExpressionSystem, a root AND that the simplified expression joins last, so the clause
 * walk sees them first. Terms created for leaf conjunctions and for single-term AtMostOne are
 * recorded as service terms and flagged on their literals.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    internal class ExpressionToCnfTseytinConverter : ToCnfConverter
    {
        internal ExpressionToCnfTseytinConverter(ExpressionBase expression): base(expression)
        {
        }

        /// <summary>
        /// Gets clauses in CNF based on simplified expression
        /// </summary>
        /// <returns>Collection of clauses</returns>
        public override IEnumerable<List<ClauseLiteral>> GetClauses()
        {
            // All three state fields are recreated here, before any transform runs, because
            // TransformMacroOperatorAtMostOne and the leaf replacement steps write into them; each
            // call therefore starts from empty state.
            _clauseExpressionSystem = new ExpressionLogical(ExpressionType.AND);
            _serviceComplementaryTerms = new HashSet<ExpressionTerm>();
            _originalDisjunctionByReplacementTerm = new Dictionary<ExpressionTerm, ExpressionBase>();
            // Example: IMPLICATION(a, AND(b, c)) becomes OR(NOT a, AND(b, c)), with NOT pushed
            // down onto terms and nested operators of the same type merged.
            ExpressionBase expressionWithoutBooleanOperators = TransformToPrimitiveBooleanOperatorsExpression(expression);
            ExpressionBase simplifiedExpression = ReplaceLeafConjunctionsAndDisjunctionsRecursively(expressionWithoutBooleanOperators);
            // Example: AND(OR(a, AND(b, NOT c)), d) arrives here as AND(OR(a, s), d), with OR(NOT
            // s, b) and OR(NOT s, NOT c) already in the system for a fresh service term s, so the
            // clauses come out as [NOT s, b], [NOT s, NOT c], [a, s], [d].
            _clauseExpressionSystem.InnerExpressions.Add(simplifiedExpression);
            // The transforms have already run by this point, but the clauses themselves are
            // produced lazily as the caller enumerates the result.
            return GetClausesFromExpression(_clauseExpressionSystem);
        }

        /// <summary>
        /// Gets all clauses on CNF representation from expression
        /// </summary>
        /// <param name="simplifiedExpression">Simplified one-level expression</param>
        /// <returns>List of calues. Each value is a list of ClauseLiteral</returns>
        private IEnumerable<List<ClauseLiteral>> GetClausesFromExpression(ExpressionBase simplifiedExpression)
        {
            // Expects NOT only over a term and OR only over terms or negated terms; other children
            // of an OR reach AddLiteralToClause, which adds nothing for them, and expression types
            // outside the four cases yield no clause.
            switch (simplifiedExpression.ExpressionType)
            {
                case ExpressionType.Term:
                case ExpressionType.NOT:
                    // A lone term or negated term is a unit clause.
                    List<ClauseLiteral> clause = new List<ClauseLiteral>();
                    AddLiteralToClause(simplifiedExpression, clause);
                    yield return clause;
                    break;

                case ExpressionType.AND:
                    // AND contributes the clauses of each child in order, recursing through nested
                    // AND nodes.
                    foreach (ExpressionBase innerExpression in simplifiedExpression.InnerExpressions)
                    {
                        IEnumerable<List<ClauseLiteral>> additionalClauses = GetClausesFromExpression(innerExpression);
                        foreach (List<ClauseLiteral> additionalClause in additionalClauses)
                        {
                            yield return additionalClause;
                        }
                    }

                    break;

                case ExpressionType.OR:
                    List<ExpressionBase> conjunctions = simplifiedExpression.InnerExpressions;
                    // An empty disjunction yields no clause at all rather than an empty one.
                    if (conjunctions.Count == 0)
                    {
                        break;
                    }

                    // All literals of the disjunction form one clause, e.g. OR(a, NOT b) gives [a,
                    // NOT b].
                    List<ClauseLiteral> complexClause = new List<ClauseLiteral>();

                    foreach (ExpressionBase conjunction in conjunctions)
                    {
                        AddLiteralToClause(conjunction, complexClause);
                    }

                    yield return complexClause;
                    break;
            }
        }

        /// <summary>
        /// Returns same expression with replaced macro operators on logycal operators
        /// </summary>
        /// <param name="expression">Expression with macro operators (EQ1, LE1, GE1)</param>
        /// <returns>Expression with logical operators (AND, OR, IMPLICATION, NOT)</returns>
        private ExpressionBase TransformToPrimitiveBooleanOperatorsExpression(ExpressionBase expression)
        {
            switch (expression.ExpressionType)
            {
                case ExpressionType.Term:
                    return expression;

                case ExpressionType.IMPLICATION:
                    // A then B is rewritten as OR(NOT A, B) and processed again, so the new
                    // negation is pushed inward.
                    return TransformToPrimitiveBooleanOperatorsExpression(TransformImplication(expression));

                case ExpressionType.NOT:
                    ExpressionBase negation = TransformNegation(expression);
                    // TransformNegation returns the same object only for NOT over a term, which is
                    // already primitive; any other result may still hold negations or macros and
                    // is processed again.
                    return (expression == negation) ? negation : TransformToPrimitiveBooleanOperatorsExpression(negation);

                case ExpressionType.ExactlyOne:
                case ExpressionType.AtLeastOne:
                case ExpressionType.AtMostOne:
                    // Macro results hold only terms, negated terms and AND/OR built from them, so
                    // they are not processed again.
                    return TransformMacroOperator(expression);

                case ExpressionType.AND:
                case ExpressionType.OR:
                    // Builds a new node rather than changing the input; children are lowered first
                    // so the merge below sees their final type.
                    ExpressionBase normalizedExpression = new ExpressionLogical(expression.ExpressionType);
                    foreach (ExpressionBase innerExpression in expression.InnerExpressions)
                    {
                        ExpressionBase clearedInnerExpression = TransformToPrimitiveBooleanOperatorsExpression(innerExpression);
                        // Example: AND(a, AND(b, c)) becomes AND(a, b, c). A child that is neither
                        // a term nor a node with children, such as the empty AND from a macro with
                        // no term children, is dropped.
                        if (clearedInnerExpression.ExpressionType == normalizedExpression.ExpressionType)
                        {
                            // Simplify expression to merge nested same operators
                            normalizedExpression.InnerExpressions.AddRange(clearedInnerExpression.InnerExpressions);
                        }
                        else if (clearedInnerExpression.ExpressionType == ExpressionType.Term || clearedInnerExpression.InnerExpressions.Count != 0)
                        {
                            // Term or expression with inner expression(s)
                            normalizedExpression.InnerExpressions.Add(clearedInnerExpression);
                        }
                    }

                    // A single survivor replaces its wrapper, e.g. OR(x) becomes x; with no
                    // survivors the empty node is returned.
                    if (normalizedExpression.InnerExpressions.Count == 1)
                    {
                        // Simplify expression like AND (expression)
                        return normalizedExpression.InnerExpressions[0];
                    }

                    return normalizedExpression;
                default:
                    throw new ArgumentOutOfRangeException(expression.ExpressionType.ToString());
            }
        }

        /// <summary>
        /// Called both from the main lowering and from TransformNegation, so the AtMostOne side
        /// effect on the clause system happens on either path.
        /// </summary>
        private ExpressionBase TransformMacroOperator(ExpressionBase macroOperatorExpression)
        {
            ExpressionBase simpleExpression;
            switch (macroOperatorExpression.ExpressionType)
            {
                case ExpressionType.AtLeastOne:
                    simpleExpression = TransformMacroOperatorAtLeastOne(macroOperatorExpression);
                    break;

                case ExpressionType.AtMostOne:
                    simpleExpression = TransformMacroOperatorAtMostOne(macroOperatorExpression);
                    break;

                case ExpressionType.ExactlyOne:
                    simpleExpression = TransformMacroOperatorExactlyOne(macroOperatorExpression);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(macroOperatorExpression.ExpressionType.ToString());
            }

            return simpleExpression;
        }

        private static ExpressionBase TransformMacroOperatorAtLeastOne(ExpressionBase atLeastOneExpression)
        {
            // A single term stands for itself and several become their disjunction, e.g.
            // AtLeastOne(a, b, a) gives OR(a, b); no term children give an empty OR.
            List<ExpressionBase> childTerms = GetDistinctDirectChildTerms(atLeastOneExpression).ToList();
            if (childTerms.Count == 1)
            {
                return childTerms[0];
            }

            ExpressionLogical expression = new ExpressionLogical(ExpressionType.OR);
            expression.InnerExpressions.AddRange(childTerms);
            return expression;
        }

        private static ExpressionBase TransformMacroOperatorExactlyOne(ExpressionBase exactlyOneExpression)
        {
            List<ExpressionBase> childTerms = GetDistinctDirectChildTerms(exactlyOneExpression).ToList();
            if (childTerms.Count == 1)
            {
                return childTerms[0];
            }

            // Exactly one is encoded as the pairwise at-most-one clauses plus one OR of all terms,
            // e.g. ExactlyOne(a, b) gives AND(OR(NOT a, NOT b), OR(a, b)); with no term children
            // the result is an empty AND.
            ExpressionBase expression = GetConjunctionRepresentingMacroOperatorAtMostOne(childTerms);
            if (childTerms.Count > 1)
            {
                ExpressionBase orExpression = new ExpressionLogical(ExpressionType.OR);
                orExpression.InnerExpressions.AddRange(childTerms);
                expression.InnerExpressions.Add(orExpression);
            }

            return expression;
        }

        private ExpressionBase TransformMacroOperatorAtMostOne(ExpressionBase atMostOneExpression)
        {
            List<ExpressionBase> childTerms = GetDistinctDirectChildTerms(atMostOneExpression).ToList();
            // At most one of a single term always holds, so a fresh service term is returned and
            // also added straight to the clause system, where it becomes a unit clause that forces
            // it true.
            if (childTerms.Count == 1)
            {
                ExpressionTerm complementaryTerm = CreateServiceComplementaryTerm();
                _clauseExpressionSystem.InnerExpressions.Add(complementaryTerm);
                return complementaryTerm;
            }

            ExpressionBase expression = GetConjunctionRepresentingMacroOperatorAtMostOne(childTerms);
            // Two terms produce one pairwise clause, returned without its AND wrapper, e.g.
            // AtMostOne(a, b) gives OR(NOT a, NOT b).
            if (expression.InnerExpressions.Count == 1)
            {
                return expression.InnerExpressions[0];
            }

            return expression;
        }

        private static ExpressionBase GetConjunctionRepresentingMacroOperatorAtMostOne(IList<ExpressionBase> terms)
        {
            ExpressionBase mainExpression = new ExpressionLogical(ExpressionType.AND);
            // Emits OR(NOT x, NOT y) for every unordered pair, n(n-1)/2 clauses: for a, b, c the
            // pairs are (a, b), (a, c), (b, c). Fewer than two terms give an empty AND.
            for (int i = 0; i < terms.Count - 1; i++)
            {
                for (int j = i + 1; j < terms.Count; j++)
                {
                    ExpressionBase innerExpression = new ExpressionLogical(ExpressionType.OR);
                    innerExpression.InnerExpressions.Add(CreateExpressionNegation(terms[i]));
                    innerExpression.InnerExpressions.Add(CreateExpressionNegation(terms[j]));
                    mainExpression.InnerExpressions.Add(innerExpression);
                }
            }

            return mainExpression;
        }

        private static IEnumerable<ExpressionBase> GetDistinctDirectChildTerms(ExpressionBase expression)
        {
            // Children other than terms, nested operators included, are ignored by all three macro
            // encodings.
            return expression.InnerExpressions
                .Where(x => x.ExpressionType == ExpressionType.Term)
                .Distinct();
        }

        private static ExpressionBase TransformImplication(ExpressionBase implication)
        {
            // Requires exactly two operands, otherwise ArgumentException; the first operand is
            // negated and the second kept.
            if (implication.InnerExpressions.Count != 2)
            {
                throw new ArgumentException("IMPLICATION expression must have two inner expressions");
            }

            ExpressionBase expressionNegation = CreateExpressionNegation(implication.InnerExpressions[0]);
            return new ExpressionLogical(ExpressionType.OR)
            {
                InnerExpressions =
                {
                    expressionNegation,
                    implication.InnerExpressions[1]
                }
            };
        }

        /// <summary>
        /// Applies one step of negation pushing: returns the same NOT for a term, strips a double
        /// negation, applies De Morgan to AND and OR, and lowers IMPLICATION or macros before
        /// negating them again.
        /// </summary>
        private ExpressionBase TransformNegation(ExpressionBase expression, bool isInnerNegationOfParentNegation = false)
        {
            if (expression.InnerExpressions.Count != 1)
            {
                throw new ArgumentException("NOT expression must have one inner expression");
            }

            ExpressionBase innerExpression = expression.InnerExpressions[0];
            // Set only by the NOT NOT case below, so the recursive call hands back the innermost
            // operand, e.g. NOT(NOT x) gives x.
            if (isInnerNegationOfParentNegation)
            {
                return innerExpression;
            }

            switch (innerExpression.ExpressionType)
            {
                case ExpressionType.Term:
                    // Returning the same object tells the caller that no further rewriting is
                    // needed.
                    return expression;

                case ExpressionType.NOT:
                    return TransformNegation(innerExpression, true);

                case ExpressionType.AND:
                    // De Morgan: NOT AND(a, b) becomes OR(NOT a, NOT b); the new NOT nodes are
                    // pushed further by the caller's recursion.
                    return GetTransformedNegationExpression(ExpressionType.OR, innerExpression.InnerExpressions);

                case ExpressionType.OR:
                    return GetTransformedNegationExpression(ExpressionType.AND, innerExpression.InnerExpressions);

                case ExpressionType.IMPLICATION:
                case ExpressionType.ExactlyOne:
                case ExpressionType.AtLeastOne:
                case ExpressionType.AtMostOne:
                    // Lowers the operand first, e.g. NOT(a then b) becomes NOT OR(NOT a, b), which
                    // the recursive call turns into AND(NOT NOT a, NOT b) and the caller later
                    // reduces to AND(a, NOT b).
                    ExpressionBase transformedExpression = CreateExpressionNegation(innerExpression.ExpressionType == ExpressionType.IMPLICATION
                        ? TransformImplication(innerExpression)
                        : TransformMacroOperator(innerExpression));

                    return TransformNegation(transformedExpression);

                default:
                    throw new ArgumentOutOfRangeException(innerExpression.ExpressionType.ToString());
            }
        }

        private static ExpressionBase GetTransformedNegationExpression(ExpressionType expressionOperator, IList<ExpressionBase> innerExpressions)
        {
            // Wraps each operand in its own NOT under the dual operator; the operands are not
            // simplified here.
            ExpressionBase transformedNegationExpression = new ExpressionLogical(expressionOperator);
            foreach (ExpressionBase expressionItem in innerExpressions)
            {
                ExpressionBase negationExpressionItem = CreateExpressionNegation(expressionItem);
                transformedNegationExpression.InnerExpressions.Add(negationExpressionItem);
            }

            return transformedNegationExpression;
        }

        /// <summary>
        /// Returns expression with (term AND(OR) ...) leaf expressions replaced with complementary terms
        /// </summary>
        /// <param name="expression">Original expression with macro operators AtLeastOne, AtMostOne, ExactlyOne, IMPLICATION replaced</param>
        /// <param name="expressionNestingLevel">Expression level of nested expression or 0 if original expression is given</param>
        /// <returns>Expression with (term AND(OR) ...) leaf expressions replaced with complementary terms</returns>
        private ExpressionBase ReplaceLeafConjunctionsAndDisjunctionsRecursively(ExpressionBase expression, int expressionNestingLevel = 0)
        {
            // Decides what stands in for one node at the given level: a leaf AND below the top
            // level becomes a service term, a leaf OR from level 2 down becomes a plain
            // replacement term, and anything else is kept or, if its children are not yet handled,
            // processed recursively.
            ExpressionBase GetExpressionReplacement(ExpressionBase expressionToReplace, int expressionLevel, bool isNestedExpressionsAlreadyProcessed)
            {
                if (expressionLevel > 0 && IsLeafConjunction(expressionToReplace))
                {
                    return GetLeafConjunctionReplacement(expressionToReplace);
                }

                // Requiring level 2 keeps disjunctions directly under the top-level node in place,
                // where they become clauses themselves.
                if (expressionLevel > 1 && IsLeafDisjunction(expressionToReplace))
                {
                    return GetLeafDisjunctionReplacement(expressionToReplace);
                }

                return isNestedExpressionsAlreadyProcessed
                    ? expressionToReplace
                    : ReplaceLeafConjunctionsAndDisjunctionsRecursively(expressionToReplace, expressionLevel);
            }

            // Only AND and OR nodes are walked; terms and negated terms come back unchanged.
            if (expression.ExpressionType == ExpressionType.AND || expression.ExpressionType == ExpressionType.OR)
            {
                int currentLevel = expressionNestingLevel + 1;
                for (int i = 0; i < expression.InnerExpressions.Count; i++)
                {
                    ExpressionBase oldExpression = expression.InnerExpressions[i];
                    // Children are rewritten in place, bottom-up, so when the node itself is
                    // checked its children are already terms where possible.
                    expression.InnerExpressions[i] = GetExpressionReplacement(oldExpression, currentLevel, false);
                }

                // The node is then tested at its own level; the top-level call at level 0 is never
                // replaced.
                expression = GetExpressionReplacement(expression, expressionNestingLevel, true);
            }

            return expression;
        }

        /// <summary>
        /// Only terms and negation of terms included in conjunction
        /// </summary>
        private static bool IsLeafConjunction(ExpressionBase expression)
        {
            return expression.ExpressionType == ExpressionType.AND && IsInnerExpressionsAreTermsOrTermNegations(expression);
        }

        /// <summary>
        /// Only terms and negation of terms included in disjunction
        /// </summary>
        private static bool IsLeafDisjunction(ExpressionBase expression)
        {
            return expression.ExpressionType == ExpressionType.OR && IsInnerExpressionsAreTermsOrTermNegations(expression);
        }

        private static bool IsInnerExpressionsAreTermsOrTermNegations(ExpressionBase expression)
        {
            // A NOT child counts only when its single operand is a term.
            return expression.InnerExpressions.All(x => x.ExpressionType == ExpressionType.Term ||
                (x.ExpressionType == ExpressionType.NOT && x.InnerExpressions[0].ExpressionType == ExpressionType.Term));
        }

        private ExpressionBase GetLeafConjunctionReplacement(ExpressionBase leafConjunction)
        {
            // The leaf conjunction is swapped for a service term s plus one clause OR(NOT s,
            // literal) per literal, so s being true forces every literal of the conjunction.
            ExpressionTerm complementaryTerm = CreateServiceComplementaryTerm();
            AddReplacementConditionForLeafConjunction(leafConjunction, complementaryTerm);
            return complementaryTerm;
        }

        private ExpressionBase GetLeafDisjunctionReplacement(ExpressionBase leafDisjunction)
        {
            // The replacement is a plain term, not a service one, with no clauses of its own; when
            // it later sits in a leaf conjunction its literals are written in its place. Example:
            // OR(x, AND(OR(b, c), d)) gives r for OR(b, c), then s for AND(r, d) with clauses [NOT
            // s, b, c] and [NOT s, d], leaving OR(x, s).
            ExpressionTerm complementaryTerm = CreateComplementaryTerm();
            _originalDisjunctionByReplacementTerm.Add(complementaryTerm, leafDisjunction);
            return complementaryTerm;
        }

        /// <summary>
        /// Adds clauses into _clauseExpressionSystem of full expression which corresponds to coditions that new disctinct term aka  complementary term should be true 
        /// </summary>
        /// <param name="leafConjunction">Original expression with terms which are leaf of main expression</param>
        /// <param name="complementaryTerm">New term which will be used to replace this leaf expression and have same logical value when solved as the source expression</param>
        private void AddReplacementConditionForLeafConjunction(ExpressionBase leafConjunction, ExpressionTerm complementaryTerm)
        {
            // One shared NOT s node is placed in every clause built below.
            ExpressionBase conditionExpression = CreateExpressionNegation(complementaryTerm);
            foreach (ExpressionBase innerExpression in leafConjunction.InnerExpressions)
            {
                ExpressionBase clause = new ExpressionLogical(ExpressionType.OR);
                clause.InnerExpressions.Add(conditionExpression);

                // this term is already disjunction
                // grouped as a part of leaf expression to improve algorithm performance
                if (innerExpression.ExpressionType == ExpressionType.Term
                    && _originalDisjunctionByReplacementTerm.TryGetValue(innerExpression as ExpressionTerm, out ExpressionBase disjunctionByItsTerm))
                {
                    // The term stands for a leaf disjunction, so that disjunction's literals are
                    // inlined into the clause instead of the term.
                    clause.InnerExpressions.AddRange(disjunctionByItsTerm.InnerExpressions);
                }
                else
                {
                    clause.InnerExpressions.Add(innerExpression);
                }

                // Clauses go straight into the root AND, ahead of the simplified expression that
                // GetClauses adds afterwards.
                _clauseExpressionSystem.InnerExpressions.Add(clause);
            }
        }

        private static ExpressionBase CreateExpressionNegation(ExpressionBase expression)
        {
            return new ExpressionLogical(ExpressionType.NOT)
            {
                InnerExpressions =
                {
                    expression
                }
            };
        }

        private static ExpressionTerm CreateComplementaryTerm()
        {
            string id = GenerateNewId();
            // The variable and the named constant share one new identifier, built afresh on each
            // call.
            return ExpressionTermCreator.Instance.CreateTerm(TermOperator.Equal, new TermOperandVariable(id), new TermOperandNamedConstant(id));
        }

        private ExpressionTerm CreateServiceComplementaryTerm()
        {
            // Recording the term makes CreateClauseLiteral flag its literals as service literals;
            // replacement terms for leaf disjunctions are not recorded.
            ExpressionTerm complementaryTerm = CreateComplementaryTerm();
            _serviceComplementaryTerms.Add(complementaryTerm);
            return complementaryTerm;
        }

        private static string GenerateNewId()
        {
            // A new GUID written as 32 uppercase hexadecimal digits without hyphens.
            return Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture).ToUpper(CultureInfo.InvariantCulture);
        }

        private ClauseLiteral CreateClauseLiteral(ExpressionTerm literal, bool isNegatedLiteral)
        {
            bool isServiceLiteral = _serviceComplementaryTerms.Contains(literal);
            return new ClauseLiteral(literal, isNegatedLiteral, isServiceLiteral);
        }

        private void AddLiteralToClause(ExpressionBase expression, List<ClauseLiteral> clause)
        {
            // Terms and NOT over a term become literals; the NOT case treats its operand as a
            // term, and any other expression type is left out of the clause.
            switch (expression.ExpressionType)
            {
                case ExpressionType.NOT:
                    clause.Add(CreateClauseLiteral(expression.InnerExpressions[0] as ExpressionTerm, true));
                    break;

                case ExpressionType.Term:
                    clause.Add(CreateClauseLiteral(expression as ExpressionTerm, false));
                    break;
            }
        }

        /// <summary>
        /// Root AND of the whole clause system: side clauses first, then the simplified expression.
        /// </summary>
        private ExpressionLogical _clauseExpressionSystem = null!;
        /// <summary>
        /// Terms created by CreateServiceComplementaryTerm, looked up when each literal is built.
        /// </summary>
        private HashSet<ExpressionTerm> _serviceComplementaryTerms = null!;
        /// <summary>
        /// Maps each leaf-disjunction replacement term to the OR it stands for, read when leaf
        /// conjunctions are expanded.
        /// </summary>
        private Dictionary<ExpressionTerm, ExpressionBase> _originalDisjunctionByReplacementTerm = null!;
    }
}
