/*
 * Turns a free-form configurator expression tree into conjunctive normal form and returns it as
 * clauses: each clause is a list of ClauseLiteral values that are ORed together, and the clauses
 * are ANDed. GetClauses is the entry point. If IsExpressionSimplyfied already accepts the tree's
 * shape, it reads the clauses straight off the tree; otherwise it rewrites the tree in a fixed
 * order. Transform removes implications and pushes negations down to terms. AvoidExcessNesting
 * flattens same-type groups, drops duplicate terms and distributes bottom-up. ApplyAbsorptionLaw
 * then prunes absorbed members at the root. The rewriting steps build new group nodes around
 * existing subtrees, except that ApplyAbsorptionLaw sorts the member list of the node it receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Holds no state of its own. Each call works only on the inherited expression and on the
    /// subtrees passed between the private helpers.
    /// </summary>
    internal class ExpressionToCnfDeMorganConverter : ToCnfConverter
    {
        public ExpressionToCnfDeMorganConverter(ExpressionBase freeFormExpression)
            : base(freeFormExpression)
        {
        }

        /// <summary>
        /// For an already clause-shaped tree such as AND(a, NOT b, OR(c, d)), the rewrite is
        /// skipped and the result is [a], [!b], [c, d].
        /// </summary>
        public override IEnumerable<List<ClauseLiteral>> GetClauses()
        {
            // A non-term root with no members, or a logical root whose InnerTerms is empty, yields
            // zero clauses. The null-conditional makes the second test false for non-logical
            // nodes, so only a missing member list counts for them.
            if (expression.ExpressionType != ExpressionType.Term && (expression.InnerExpressions.Count == 0 || (expression as ExpressionLogical)?.InnerTerms.Count == 0))
            {
                return new List<List<ClauseLiteral>>();
            }

            var simplyfiedExpression = expression;
            // Trees that are not simplified go through the three rewrites in order. Distribution
            // expects implications and nested negations to be gone already, and absorption expects
            // the flattened result.
            if (!IsExpressionSimplyfied(expression))
            {
                var distributiveTransformation = RunTransformation(expression);
                // The true flag makes the root get one extra flattening pass after distribution,
                // because distribution can leave same-type groups nested inside each other.
                simplyfiedExpression = AvoidExcessNesting(distributiveTransformation, true);

                // A bare term or NOT has no members to absorb. ApplyAbsorptionLaw's comparer would
                // also throw for a Term parent.
                if (simplyfiedExpression.ExpressionType != ExpressionType.Term && simplyfiedExpression.ExpressionType != ExpressionType.NOT)
                {
                    simplyfiedExpression = ApplyAbsorptionLaw(simplyfiedExpression);
                }
            }

            return GetClausesFromSimplyfiedExpression(simplyfiedExpression);
        }

        /// <summary>
        /// Maps one level of a simplified tree to clauses. It recurses only for OR and cardinality
        /// members of an AND, so deeper shapes are never read. A true second ClauseLiteral argument
        /// is used exactly for terms taken from under a NOT.
        /// </summary>
        private IEnumerable<List<ClauseLiteral>> GetClausesFromSimplyfiedExpression(ExpressionBase simplyfiedExpression)
        {
            var clauses = new List<List<ClauseLiteral>>();

            switch (simplyfiedExpression.ExpressionType)
            {
                case ExpressionType.Term:
                    clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(simplyfiedExpression as ExpressionTerm, false, false) });
                    break;
                case ExpressionType.NOT:
                    // The NOT is expected to wrap a single term; its first member becomes a
                    // negated unit clause.
                    clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(simplyfiedExpression.InnerExpressions[0] as ExpressionTerm, true, false) });
                    break;
                case ExpressionType.AND:
                    foreach (var innerExpression in simplyfiedExpression.InnerExpressions)
                    {
                        switch (innerExpression.ExpressionType)
                        {
                            case ExpressionType.Term:
                                clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(innerExpression as ExpressionTerm, false, false) });
                                break;
                            case ExpressionType.NOT:
                                clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(innerExpression.InnerExpressions[0] as ExpressionTerm, true, false) });
                                break;
                            // A nested OR contributes exactly one clause, and a cardinality group
                            // contributes its own encoding. Any other member type is skipped.
                            case ExpressionType.OR:
                            case ExpressionType.ExactlyOne:
                            case ExpressionType.AtLeastOne:
                            case ExpressionType.AtMostOne:
                                clauses.AddRange(GetClausesFromSimplyfiedExpression(innerExpression));
                                break;
                        }
                    }

                    break;
                // The whole OR becomes one clause. Only Term and NOT members contribute; members
                // of any other type add nothing to it.
                case ExpressionType.OR:
                    var disjunctionOfClauses = new List<ClauseLiteral>();
                    foreach (var disjunctionInnerExpression in simplyfiedExpression.InnerExpressions)
                    {
                        switch (disjunctionInnerExpression.ExpressionType)
                        {
                            case ExpressionType.NOT:
                                var clauseTermExpression = disjunctionInnerExpression.InnerExpressions.FirstOrDefault();
                                disjunctionOfClauses.Add(new ClauseLiteral(clauseTermExpression as ExpressionTerm, true, false));
                                break;
                            case ExpressionType.Term:
                                disjunctionOfClauses.Add(new ClauseLiteral(disjunctionInnerExpression as ExpressionTerm, false, false));
                                break;
                        }
                    }

                    clauses.Add(disjunctionOfClauses);
                    break;
                // Encodes "exactly one" as at-most-one plus at-least-one. With terms a, b, c this
                // gives [!a, !b], [!a, !c], [!b, !c] and then [a, b, c], which is n(n-1)/2 + 1 = 4
                // clauses.
                case ExpressionType.ExactlyOne:
                    var innerTerms = (simplyfiedExpression as ExpressionLogical).InnerTerms;
                    for (int i = 0; i < innerTerms.Count; i++)
                    {
                        for (int j = i + 1; j < innerTerms.Count; j++)
                        {
                            clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(innerTerms[i], true, false), new ClauseLiteral(innerTerms[j], true, false) });
                        }
                    }

                    // With no terms, this adds a single empty clause.
                    clauses.Add(innerTerms.Select(term => new ClauseLiteral(term, false, false)).ToList());
                    break;
                case ExpressionType.AtLeastOne:
                    // "At least one" is a single clause listing every term unnegated.
                    clauses.Add((simplyfiedExpression as ExpressionLogical).InnerTerms.Select(term => new ClauseLiteral(term, false, false)).ToList());
                    break;
                case ExpressionType.AtMostOne:
                    // "At most one" is only the pairwise exclusion clauses, so a group of zero or
                    // one term yields no clauses at all.
                    var innerTerms2 = (simplyfiedExpression as ExpressionLogical).InnerTerms;
                    for (int i = 0; i < innerTerms2.Count; i++)
                    {
                        for (int j = i + 1; j < innerTerms2.Count; j++)
                        {
                            clauses.Add(new List<ClauseLiteral>() { new ClauseLiteral(innerTerms2[i], true, false), new ClauseLiteral(innerTerms2[j], true, false) });
                        }
                    }

                    break;
            }

            return clauses;
        }

        /// <summary>
        /// Rebuilds the root with the same operator and transforms each kept member. Term,
        /// IMPLICATION and NOT roots go straight to Transform instead, because those must be
        /// rewritten as a whole.
        /// </summary>
        private ExpressionBase RunTransformation(ExpressionBase rootExpression)
        {
            ExpressionBase expr;
            if (rootExpression.ExpressionType == ExpressionType.Term || rootExpression.ExpressionType == ExpressionType.IMPLICATION || rootExpression.ExpressionType == ExpressionType.NOT)
            {
                expr = Transform(rootExpression);
            }
            else
            {
                expr = new ExpressionLogical(rootExpression.ExpressionType);
                // Drops logical members whose InnerTerms is empty. Terms are kept, and so are
                // non-logical nodes, because the null-conditional compares null with 0 and gives
                // true.
                foreach (var innerExpression in rootExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || (x as ExpressionLogical)?.InnerTerms.Count != 0))
                {
                    var transformedInnerExpression = Transform(innerExpression);
                    expr.InnerExpressions.Add(transformedInnerExpression);
                }
            }

            return expr;
        }

        /// <summary>
        /// Recursive rewrite that leaves only AND, OR, cardinality groups, terms and NOTs directly
        /// over terms. Implications and negations are dispatched to their helpers, which call back
        /// into Transform for their operands.
        /// </summary>
        private ExpressionBase Transform(ExpressionBase freeFormExpression)
        {
            switch (freeFormExpression.ExpressionType)
            {
                case ExpressionType.IMPLICATION:
                    return ImplicationTransformation(freeFormExpression);
                case ExpressionType.NOT:
                    return RemoveNegationFromGroups(freeFormExpression);
                case ExpressionType.Term:
                    return freeFormExpression;
                default:
                    // AND, OR and cardinality groups keep their operator and are rebuilt from
                    // transformed members, using the same empty-group filter as RunTransformation.
                    // Cardinality groups are not expanded here unless they sit under a NOT.
                    var transformed = new ExpressionLogical(freeFormExpression.ExpressionType);

                    foreach (var innerExpression in freeFormExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || (x as ExpressionLogical)?.InnerTerms.Count != 0))
                    {
                        var transformedInner = Transform(innerExpression);
                        transformed.InnerExpressions.Add(transformedInner);
                    }

                    return transformed;
            }
        }

        /// <summary>
        /// Rewrites a -&gt; b as !a OR b using only the first two members. The NOT goes through
        /// Transform so it is pushed into a compound antecedent; for example, (x AND y) -&gt; z
        /// becomes (!x OR !y) OR z.
        /// </summary>
        private ExpressionBase ImplicationTransformation(ExpressionBase freeFormExpression)
        {
            var notTransformableInner = new ExpressionLogical(ExpressionType.NOT);
            notTransformableInner.InnerExpressions.Add(freeFormExpression.InnerExpressions[0]);

            var transformedNegation = Transform(notTransformableInner);
            var transformedRight = Transform(freeFormExpression.InnerExpressions[1]);
            return new ExpressionLogical(ExpressionType.OR)
            {
                InnerExpressions = { transformedNegation, transformedRight }
            };
        }

        /// <summary>
        /// Applies De Morgan's Laws to a negated group:
        /// !(a AND b) becomes !a OR !b,
        /// and !(a OR b) becomes !a AND !b.
        /// </summary>
        private ExpressionBase RemoveNegationFromGroups(ExpressionBase freeFormExpression)
        {
            switch (freeFormExpression.InnerExpressions[0].ExpressionType)
            {
                case ExpressionType.Term:
                    // A NOT over a bare term is already a literal and is returned as is.
                    return freeFormExpression;
                case ExpressionType.NOT:
                    var negativeInnerExpression = freeFormExpression.InnerExpressions[0].InnerExpressions[0];
                    // Double negation cancels: !!x is replaced by the transformed x.
                    return Transform(negativeInnerExpression);
                case ExpressionType.AND:
                    return GetTransformedNegationExpression(ExpressionType.OR, freeFormExpression.InnerExpressions[0].InnerExpressions);
                case ExpressionType.OR:
                    return GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions);
                // !(a -> b) becomes a AND !b.
                case ExpressionType.IMPLICATION:
                    var negatedConsequent = new ExpressionLogical(ExpressionType.NOT);
                    negatedConsequent.InnerExpressions.Add(freeFormExpression.InnerExpressions[0].InnerExpressions[1]);
                    return Transform(new ExpressionLogical(ExpressionType.AND) { InnerExpressions = { freeFormExpression.InnerExpressions[0].InnerExpressions[0], negatedConsequent } });
                // Not at least one means none is true, so every member is negated under an AND.
                case ExpressionType.AtLeastOne:
                    return GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions);
                // Not at most one means at least two are true: an OR of every pairwise AND.
                case ExpressionType.AtMostOne:
                    return GetPairConjunctions(freeFormExpression.InnerExpressions[0].InnerExpressions);
                case ExpressionType.ExactlyOne:
                    // Not exactly one means at least two are true or none is. For a, b, c:
                    // (a&b)|(a&c)|(b&c)|(!a&!b&!c).
                    var notExactlyOne = GetPairConjunctions(freeFormExpression.InnerExpressions[0].InnerExpressions);
                    notExactlyOne.InnerExpressions.Add(GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions));
                    return notExactlyOne;
                // For any other operator, the negation
                // is not pushed down. The operand is transformed as if it were not negated, which
                // loses the NOT.
                default:
                    return Transform(freeFormExpression.InnerExpressions[0]);
            }
        }

        /// <summary>
        /// Wraps each member in its own NOT and sends it through Transform, so negations keep
        /// moving down. For example, !(a AND (b OR c)) becomes !a OR (!b AND !c).
        /// </summary>
        private ExpressionBase GetTransformedNegationExpression(ExpressionType expressionOperator, List<ExpressionBase> innerExpressions)
        {
            ExpressionBase transformation = new ExpressionLogical(expressionOperator);
            foreach (var innerExpression in innerExpressions)
            {
                ExpressionBase negation = new ExpressionLogical(ExpressionType.NOT);
                negation.InnerExpressions.Add(innerExpression);
                var transformedName = Transform(negation);
                transformation.InnerExpressions.Add(transformedName);
            }

            return transformation;
        }

        /// <summary>
        /// Builds an OR of ANDs over every unordered pair of members, each member transformed
        /// first. Four members give 6 pairs. Fewer than two members give an OR with no members.
        /// </summary>
        private ExpressionBase GetPairConjunctions(List<ExpressionBase> terms)
        {
            ExpressionBase pairs = new ExpressionLogical(ExpressionType.OR);
            for (int i = 0; i < terms.Count; i++)
            {
                for (int j = i + 1; j < terms.Count; j++)
                {
                    pairs.InnerExpressions.Add(new ExpressionLogical(ExpressionType.AND) { InnerExpressions = { Transform(terms[i]), Transform(terms[j]) } });
                }
            }

            return pairs;
        }

        /// <summary>
        /// Recursive flattening pass. Each child is first flattened and distributed bottom-up, then
        /// reduced by ApplyIdempotentLaw. A child with the same operator as this node is spliced
        /// in, so AND(a, AND(b, c)) becomes AND(a, b, c). Term and NOT nodes are returned
        /// untouched.
        /// </summary>
        private ExpressionBase AvoidExcessNesting(ExpressionBase freeFormExpression, bool isRoot = false, bool ignoreNegationAndDistributive = false)
        {
            ExpressionType expressionType = freeFormExpression.ExpressionType;

            if (expressionType == ExpressionType.Term || expressionType == ExpressionType.NOT)
            {
                return freeFormExpression;
            }

            ExpressionBase transformedExpression = new ExpressionLogical(expressionType);

            foreach (var innerExpression in freeFormExpression.InnerExpressions)
            {
                // Recursive calls use the defaults, so every inner level is distributed and only
                // the root gets the extra pass.
                var transformedInnerExpression = AvoidExcessNesting(innerExpression);
                if (transformedInnerExpression != null)
                {
                    transformedInnerExpression = ApplyIdempotentLaw(transformedInnerExpression);
                    // Splicing happens after the idempotent step. A child reduced to a single term
                    // or NOT therefore joins as one member rather than as a group.
                    if (transformedInnerExpression.ExpressionType == expressionType)
                    {
                        transformedExpression.InnerExpressions.AddRange(transformedInnerExpression.InnerExpressions);
                    }
                    else
                    {
                        transformedExpression.InnerExpressions.Add(transformedInnerExpression);
                    }
                }
            }

            // Distribution runs on the flattened node so it sees direct members only. The second
            // root pass sets the flag to stop it from distributing again.
            if (!ignoreNegationAndDistributive)
            {
                transformedExpression = ApplyDistributiveRules(transformedExpression);
            }

            if (isRoot)
            {
                if (transformedExpression != null)
                {
                    // Distribution can return an AND whose members are further ANDs, or ORs
                    // holding ORs. This pass merges those nested groups without changing the logic
                    // again.
                    transformedExpression = AvoidExcessNesting(transformedExpression, false, true);
                }
                transformedExpression = transformedExpression ?? new ExpressionLogical(expressionType);
            }

            return transformedExpression;
        }

        /// <summary>
        /// Removes repeated Term members, comparing them with ExpressionTerm.Equals; NOT and group
        /// members are never deduplicated. If a single term or NOT remains, it is returned in place
        /// of the group, so OR(a, a) becomes a.
        /// </summary>
        private ExpressionBase ApplyIdempotentLaw(ExpressionBase freeFormExpression)
        {
            if (freeFormExpression.ExpressionType == ExpressionType.Term || freeFormExpression.ExpressionType == ExpressionType.NOT)
            {
                return freeFormExpression;
            }

            ExpressionBase newExpression = new ExpressionLogical(freeFormExpression.ExpressionType);

            foreach (var expression in freeFormExpression.InnerExpressions)
            {
                bool addToExpression = true;
                if (expression.ExpressionType == ExpressionType.Term)
                {
                    var innerExpressionTerm = expression as ExpressionTerm;
                    if (newExpression.InnerExpressions.Any(x => x.ExpressionType == ExpressionType.Term && (x as ExpressionTerm).Equals(innerExpressionTerm)))
                    {
                        addToExpression = false;
                    }
                }

                if (addToExpression)
                {
                    newExpression.InnerExpressions.Add(expression);
                }
            }

            if (newExpression.ExpressionType != ExpressionType.Term
                && newExpression.ExpressionType != ExpressionType.NOT
                && newExpression.InnerExpressions.Count == 1)
            {
                var firstInnerExpression = newExpression.InnerExpressions.FirstOrDefault();
                switch (firstInnerExpression.ExpressionType)
                {
                    case ExpressionType.Term:
                    case ExpressionType.NOT:
                        newExpression = firstInnerExpression;
                        break;
                }
            }

            return newExpression;
        }

        /// <summary>
        /// Picks the distribution helper by operator, once the node is neither already in CNF nor
        /// made only of literals. Cardinality and other operators pass through unchanged. The
        /// literal members (terms and NOTs) are collected in variants for the helpers.
        /// </summary>
        private ExpressionBase ApplyDistributiveRules(ExpressionBase freeFormExpression)
        {
            var variants = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT));

            // This early return is what ends the mutual recursion with the two helpers once their
            // output reaches a CNF shape.
            if (IsExpressionInCNF(freeFormExpression)
                || variants.Count == freeFormExpression.InnerExpressions.Count)
            {
                return freeFormExpression;
            }

            // Only direct AND and OR members are split out here; nothing below them is inspected.
            var conjunctions = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(expr => expr.ExpressionType == ExpressionType.AND));
            var disjunctions = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(expr => expr.ExpressionType == ExpressionType.OR));

            switch (freeFormExpression.ExpressionType)
            {
                case ExpressionType.AND:
                    return ApplyDistributiveRulesForConjunction(variants, disjunctions);
                case ExpressionType.OR:
                    return ApplyDistributiveRulesForDisjunction(variants, conjunctions, disjunctions);
                default:
                    return freeFormExpression;
            }
        }

        /// <summary>
        /// This handles OR over AND groups. The combinations pick one member from each AND, and
        /// any literals present are ORed into every combination. For example, (a AND b) OR (c AND d) becomes
        /// (a|c)&amp;(a|d)&amp;(b|c)&amp;(b|d). Any OR members are then appended unchanged. The
        /// result is reprocessed until it stops changing shape.
        /// </summary>
        private ExpressionBase ApplyDistributiveRulesForDisjunction(HashSet<ExpressionBase> variants, HashSet<ExpressionBase> conjunctions, HashSet<ExpressionBase> disjunctions)
        {
            // Builds an AND of ORs from the combinations that ExpressionCombinator.GetCombinations
            // returns over the member arrays of each AND member. The literal members are placed at
            // the front of every OR.
            ExpressionBase transformedExpression = new ExpressionLogical(ExpressionType.AND);
            if (variants.Count > 0)
            {
                foreach (var innerConjunctionExpressions in ExpressionCombinator.GetCombinations(conjunctions.Select(x => x.InnerExpressions.ToArray()).ToArray()).Select(item => item.ToArray()).ToList())
                {
                    ExpressionBase disjunction = new ExpressionLogical(ExpressionType.OR);
                    disjunction.InnerExpressions.AddRange(variants);
                    foreach (ExpressionBase innerExpression in innerConjunctionExpressions)
                    {
                        disjunction.InnerExpressions.Add(innerExpression);
                    }

                    transformedExpression.InnerExpressions.Add(disjunction);
                }
            }
            else
            {
                foreach (var innerConjunctionExpressions in ExpressionCombinator.GetCombinations(conjunctions.Select(x => x.InnerExpressions.ToArray()).ToArray()).Select(item => item.ToArray()).ToList())
                {
                    ExpressionBase disjunction = new ExpressionLogical(ExpressionType.OR);
                    foreach (ExpressionBase innerExpression in innerConjunctionExpressions)
                    {
                        disjunction.InnerExpressions.Add(innerExpression);
                    }

                    transformedExpression.InnerExpressions.Add(disjunction);
                }

                // OR members are appended only in this branch, that is, when the node has no
                // literal members; the other branch does not carry them over.
                transformedExpression.InnerExpressions.AddRange(disjunctions);
            }

            // The new AND is fed back into ApplyDistributiveRules. If it is not yet in CNF, the
            // next round rewrites it again.
            return ApplyDistributiveRules(transformedExpression);
        }

        /// <summary>
        /// Builds an OR from the OR members of an AND node; the node's AND members are not passed
        /// in. With literals, each inner member of each OR is ANDed with all the literals, so
        /// AND(a, OR(b, X)) gives OR(AND(a, b), AND(a, X)). The result is then redistributed.
        /// </summary>
        private ExpressionBase ApplyDistributiveRulesForConjunction(HashSet<ExpressionBase> variants, HashSet<ExpressionBase> disjunctions)
        {
            ExpressionBase transformedExpression = new ExpressionLogical(ExpressionType.OR);
            if (variants.Count > 0)
            {
                foreach (var disjunction in disjunctions)
                {
                    foreach (var innerExpression in disjunction.InnerExpressions)
                    {
                        ExpressionBase conjunction = new ExpressionLogical(ExpressionType.AND);
                        conjunction.InnerExpressions.AddRange(variants);
                        conjunction.InnerExpressions.Add(innerExpression);
                        transformedExpression.InnerExpressions.Add(conjunction);
                    }
                }
            }
            else
            {
                // Without literals, each OR member is turned into one AND of that OR's own
                // members.
                foreach (var disjunction in disjunctions)
                {
                    ExpressionBase conjunction = new ExpressionLogical(ExpressionType.AND);
                    conjunction.InnerExpressions.AddRange(disjunction.InnerExpressions);
                    transformedExpression.InnerExpressions.Add(conjunction);
                }
            }

            return ApplyDistributiveRules(transformedExpression);
        }

        /// <summary>
        /// Runs only on the root. In an AND, a term absorbs any OR or AtLeastOne member containing
        /// it, since a AND (a OR b) is a. In an OR, a term absorbs any AND containing it. If one
        /// member is left, that member is returned instead of the group.
        /// </summary>
        private static ExpressionBase ApplyAbsorptionLaw(ExpressionBase freeFormExpression)
        {
            ExpressionSortComparer sortComparer = new ExpressionSortComparer();
            // The sort edits the given node's member list in place, and its order decides which of
            // two matching members Distinct keeps, because the earlier one survives.
            freeFormExpression.InnerExpressions.Sort(sortComparer);

            var absorbedExpression = new ExpressionLogical(freeFormExpression.ExpressionType);
            var absorptionLawEqualityComparer = new AbsorptionLawExpressionEqualityComparer(freeFormExpression.ExpressionType);
            // Distinct applies the comparer below. Since the comparer's hash code is constant,
            // each member is checked by Equals against the members already kept.
            absorbedExpression.InnerExpressions.AddRange(freeFormExpression.InnerExpressions.Distinct(absorptionLawEqualityComparer));

            // For example, AND(a, OR(a, b), c) keeps a and c and returns the AND of them, while
            // AND(a, OR(a, b)) returns just a.
            return absorbedExpression.ExpressionType != ExpressionType.NOT
                && absorbedExpression.InnerExpressions.Count == 1
                ? absorbedExpression.InnerExpressions.FirstOrDefault()
                : absorbedExpression;
        }

        /// <summary>
        /// Tells whether a tree can go straight to clause extraction: a term; a NOT over one term;
        /// a cardinality group of terms only; an OR of literals only; or an AND of literals and
        /// such ORs. Implications and all other shapes return false and are rewritten.
        /// </summary>
        internal static bool IsExpressionSimplyfied(ExpressionBase expression)
        {
            Func<ExpressionBase, bool> isSingleNegation = exp => exp.ExpressionType == ExpressionType.NOT
                && exp.InnerExpressions.Count() == 1
                && exp.InnerExpressions[0].ExpressionType == ExpressionType.Term;

            Func<ExpressionBase, bool> isSingleTerm = exp => exp.ExpressionType == ExpressionType.Term;

            switch (expression.ExpressionType)
            {
                case ExpressionType.Term:
                    return true;
                case ExpressionType.NOT:
                    return isSingleNegation(expression);
                case ExpressionType.ExactlyOne:
                case ExpressionType.AtLeastOne:
                case ExpressionType.AtMostOne:
                    return expression.InnerExpressions.All(isSingleTerm);
                case ExpressionType.AND:
                    // An AND holding a cardinality group is not accepted here, even though clause
                    // extraction can read one, so such a tree is rewritten first.
                    return expression.InnerExpressions.All(exp => isSingleTerm(exp) || isSingleNegation(exp) || (exp.ExpressionType == ExpressionType.OR && IsExpressionSimplyfied(exp)));
                case ExpressionType.OR:
                    return expression.InnerExpressions.All(exp => isSingleTerm(exp) || isSingleNegation(exp));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shallow CNF test used to stop distribution. NOT and Term count as CNF without checking
        /// what the NOT wraps. IMPLICATION, cardinality and any other operator also return true, so
        /// distribution leaves those nodes alone.
        /// </summary>
        private static bool IsExpressionInCNF(ExpressionBase freeFormExpression)
        {
            switch (freeFormExpression.ExpressionType)
            {
                case ExpressionType.NOT:
                case ExpressionType.Term:
                    return true;
                case ExpressionType.AND:
                    if (freeFormExpression.InnerExpressions.Count(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT) == freeFormExpression.InnerExpressions.Count)
                    {
                        return true;
                    }

                    // An AND is CNF when every member is, checked recursively.
                    if (freeFormExpression.InnerExpressions.FirstOrDefault(innerExpression => !IsExpressionInCNF(innerExpression)) != null)
                    {
                        return false;
                    }

                    return true;
                case ExpressionType.OR:
                    if (freeFormExpression.InnerExpressions.Count(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT) == freeFormExpression.InnerExpressions.Count)
                    {
                        return true;
                    }

                    // An OR that directly contains an AND is the case distribution has to expand,
                    // so it fails at once. Nested ORs and other members are checked recursively.
                    if (freeFormExpression.InnerExpressions.FirstOrDefault(x => x.ExpressionType == ExpressionType.AND) != null)
                    {
                        return false;
                    }

                    return freeFormExpression.InnerExpressions.All(innerExpression => IsExpressionInCNF(innerExpression));
                default:
                    return true;
            }
        }

        /// <summary>
        /// Equality used by ApplyAbsorptionLaw's Distinct. Two members count as equal when they are
        /// equal terms, or when the first is a term that appears as a direct Term member of an
        /// absorbable group under the given parent operator.
        /// </summary>
        private sealed class AbsorptionLawExpressionEqualityComparer : IEqualityComparer<ExpressionBase>
        {
            private readonly ExpressionType parentExpressionType;

            internal AbsorptionLawExpressionEqualityComparer(ExpressionType parentExpressionType)
            {
                // A Term parent has no members to absorb, so it is refused.
                if (parentExpressionType == ExpressionType.Term)
                {
                    throw new NotSupportedException();
                }

                this.parentExpressionType = parentExpressionType;
            }

            /// <summary>
            /// Null on either side never matches.
            /// </summary>
            public bool Equals(ExpressionBase x, ExpressionBase y)
            {
                if (x == null || y == null)
                {
                    return false;
                }

                var xTerm = x as ExpressionTerm;
                var yTerm = y as ExpressionTerm;

                if (xTerm != null && yTerm != null)
                {
                    return xTerm.Equals(yTerm);
                }

                // Only a term as x can absorb. With a group as x and a term as y, the result is
                // false, so the outcome depends on argument order.
                if (xTerm != null)
                {
                    if ((parentExpressionType == ExpressionType.AND && (y.ExpressionType == ExpressionType.OR
                        || y.ExpressionType == ExpressionType.AtLeastOne))
                        || parentExpressionType == ExpressionType.OR && y.ExpressionType == ExpressionType.AND)
                    {
                        return y.InnerExpressions.Any(inner => inner.ExpressionType == ExpressionType.Term && (inner as ExpressionTerm).Equals(xTerm));
                    }
                }

                return false;
            }

            /// <summary>
            /// A constant hash puts every member in one bucket. This forces Equals to be called for
            /// each pair, which the term-inside-group match needs, at quadratic cost.
            /// </summary>
            public int GetHashCode(ExpressionBase obj)
            {
                return 1;
            }
        }
    }
}
