/*
 * Rewrites a single implication into clauses of literals, where each yielded list is one
 * disjunction and all of them together stand for the implication. GetClauses strips one optional
 * NOT from the antecedent, then dispatches on the antecedent's shape (AND, OR or a single term)
 * through LeftIsAnd, LeftIsOr or LeftIsVariant. Those dispatch again on the consequent's shape to
 * one case method per pair of shapes. The case methods build clauses with the list generator
 * helpers at the bottom. Every method here is a lazy iterator or a pure helper, so no state is
 * shared beyond the expression checked in the constructor.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Implementation of heuristic ExpressionsToCnfConverter specialization for IMPLICATION-operation.
    /// </summary>
    internal class ExpressionToCnfHeuristicConverter : ToCnfConverter
    {
        #region ToCnfConverter implementation

        /// <summary>
        /// Checks the input shape eagerly so that GetClauses, which runs lazily, can index
        /// InnerExpressions[0] and its two operands without further checks.
        /// </summary>
        public ExpressionToCnfHeuristicConverter(ExpressionBase baseExpression)
            : base(baseExpression)
        {
            // Rejects an empty wrapper, one holding more than one expression, and one whose only
            // child is not an IMPLICATION; in each case NotSupportedException is thrown before any
            // enumeration.
            if (baseExpression.InnerExpressions.Count != 1 ||
                baseExpression.InnerExpressions[0].ExpressionType != ExpressionType.IMPLICATION)
            {
                throw new System.NotSupportedException("Incoming expression must consist of the one IMPLICATION expression");
            }
        }

        /// <summary>
        /// <see cref="ToCnfConverter.GetClauses">overrided method</see>.
        /// </summary>
        public override IEnumerable<List<ClauseLiteral>> GetClauses()
        {
            // expression is the field inherited from ToCnfConverter; its only child is the
            // implication, whose InnerExpressions[0] is the antecedent and InnerExpressions[1] the
            // consequent.
            var innerExpression = expression.InnerExpressions[0];
            // Only one NOT layer is removed; a doubly negated antecedent leaves a NOT as left,
            // which matches no case below and so yields no clauses.
            var isLeftNegation = innerExpression.InnerExpressions[0].ExpressionType == ExpressionType.NOT;
            ExpressionBase left = isLeftNegation
                ? innerExpression.InnerExpressions[0].InnerExpressions[0]
                : innerExpression.InnerExpressions[0];
            var right = innerExpression.InnerExpressions[1];

            // Antecedent shapes other than AND, OR and Term fall through the switch, and
            // enumeration then ends with nothing yielded.
            switch (left.ExpressionType)
            {
                case ExpressionType.AND:
                    foreach (var cnf in LeftIsAnd(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;
    
                case ExpressionType.OR:
                    foreach (var cnf in LeftIsOr(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.Term:
                    foreach (var cnf1 in LeftIsVariant(left, right, isLeftNegation))
                    {
                        yield return cnf1;
                    }
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Handles case when left operand expression type is AND.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>A new CNF or multiple CNFs, all of them should replace the original one.</returns>
        private static IEnumerable<List<ClauseLiteral>> LeftIsAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation)
        {
            // An AND antecedent pairs with an AND or OR consequent directly, or with a NOT over an
            // OR or AND, or with a plain or negated single term.
            switch (right.ExpressionType)
            {
                case ExpressionType.AND:
                    foreach (var cnf in AndImplicationAnd(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.OR:
                    foreach (var cnf in AndImplicationOr(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                default:
                    // A NOT over a compound is unwrapped here, so the NotOr and NotAnd methods
                    // receive the inner OR or AND and build the negated literals themselves.
                    if (right.ExpressionType == ExpressionType.NOT &&
                        right.InnerExpressions[0].ExpressionType != ExpressionType.Term)
                    {
                        var innerRight = right.InnerExpressions[0];
                        if (innerRight.ExpressionType == ExpressionType.OR)
                        {
                            foreach (var cnf in AndImplicationNotOr(left, innerRight, isLeftNegation))
                            {
                                yield return cnf;
                            }
                        }
                        else if (innerRight.ExpressionType == ExpressionType.AND)
                        {
                            foreach (var cnf in AndImplicationNotAnd(left, innerRight, isLeftNegation))
                            {
                                yield return cnf;
                            }
                        }
                    }
                    else if (right.ExpressionType == ExpressionType.Term || 
                        (right.ExpressionType == ExpressionType.NOT && right.InnerExpressions[0].ExpressionType == ExpressionType.Term))
                    {
                        // A bare term and a NOT over a term both go to AndImplicationOneVariant,
                        // because OneVariantHelper picks the literal's flag from whether the NOT
                        // is present.
                        foreach (var cnf in AndImplicationOneVariant(left, right, isLeftNegation))
                        {
                            yield return cnf;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles case when left operand expression type is OR.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>A new CNF or multiple CNFs, all of them should replace the original one.</returns>
        private static IEnumerable<List<ClauseLiteral>> LeftIsOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation)
        {
            // Follows the same dispatch as LeftIsAnd but uses a switch case for NOT; any
            // consequent type not listed yields nothing.
            switch (right.ExpressionType)
            {
                case ExpressionType.AND:
                    foreach (var cnf in OrImplicationAnd(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.OR:
                    foreach (var cnf in OrImplicationOr(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.Term:
                    foreach (var cnf in OrImplicationOneVariant(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.NOT:
                    // A NOT over an expression that is neither OR nor AND, nor a term, matches
                    // neither inner branch and yields nothing.
                    if (right.InnerExpressions[0].ExpressionType != ExpressionType.Term)
                    {
                        var innerRight = right.InnerExpressions[0];
                        if (innerRight.ExpressionType == ExpressionType.OR)
                        {
                            foreach (var cnf in OrImplicationNotOr(left, innerRight, isLeftNegation))
                            {
                                yield return cnf;
                            }
                        }
                        else if (innerRight.ExpressionType == ExpressionType.AND)
                        {
                            foreach (var cnf in OrImplicationNotAnd(left, innerRight, isLeftNegation))
                            {
                                yield return cnf;
                            }
                        }
                    }
                    else
                    {
                        // A NOT directly over a term is passed whole, so OneVariantHelper turns it
                        // into a literal with the true flag.
                        foreach (var cnf in OrImplicationOneVariant(left, right, isLeftNegation))
                        {
                            yield return cnf;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles case when left operand is a single variant (term).
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>A new CNF or multiple CNFs, all of them should replace the original one.</returns>
        private static IEnumerable<List<ClauseLiteral>> LeftIsVariant(ExpressionBase left, ExpressionBase right, bool isLeftNegation)
        {
            // Here left is a single term, either the original antecedent or the term found under
            // its stripped NOT.
            switch (right.ExpressionType)
            {
                case ExpressionType.OR:
                    foreach (var cnf in OneVariantImplicationOr(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.AND:
                    foreach (var cnf in OneVariantImplicationAnd(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.Term:
                    foreach (var cnf in OneVariantImplicationOneVariant(left, right, isLeftNegation))
                    {
                        yield return cnf;
                    }
                    break;

                case ExpressionType.NOT:
                    var innerExpression = right.InnerExpressions[0];

                    switch (innerExpression.ExpressionType)
                    {
                        case ExpressionType.OR:
                            foreach (var cnf in OneVariantImplicationNotOr(left, innerExpression, isLeftNegation))
                            {
                                yield return cnf;
                            }
                            break;

                        case ExpressionType.AND:
                            foreach (var cnf in OneVariantImplicationNotAnd(left, innerExpression, isLeftNegation))
                            {
                                yield return cnf;
                            }
                            break;

                        case ExpressionType.Term:
                            // Unlike the other NOT branches, this passes the whole NOT node,
                            // because OneVariantImplicationNotOneVariant reads the term from
                            // right.InnerExpressions[0] itself.
                            foreach (var cnf in OneVariantImplicationNotOneVariant(left, right, isLeftNegation))
                            {
                                yield return cnf;
                            }
                            break;
                    }
                    break;
            }
        }


        #region High-level experssions processing methods.
        /// <summary>
        /// Handles case of [(a & !b & ...) => (...)].
        /// </summary>
        /// <param name="left">Expression with AND-type like (a & !b & ...)</param>
        /// <param name="right">Expression with AND-type like (a & !b & ...)</param>
        /// <returns>New CNF</returns>
        private static IEnumerable<List<ClauseLiteral>> AndImplicationAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            // Without a negated antecedent, (a & b) => (c & d) becomes one clause per consequent
            // member: (!a | !b | c) and (!a | !b | d). The negated antecedent list is built once
            // and copied for each clause.
            if (!isLeftNegation)
            {
                var currentCnf = LeftAndListGenerationHelper(left);
                foreach (var cnf in RightAndListGenerationHelper(right, currentCnf)) {
                    yield return cnf;
                }
            }
            else
            {
                // With a negated antecedent, !(a & b) => (c & d) is (a & b) | (c & d).
                // Distributing this gives a pair clause for every left and right member: (a|c),
                // (a|d), (b|c), (b|d). That is left count times right count clauses.
                foreach (var leftInner in left.InnerExpressions)
                {
                    foreach (var rightInner in right.InnerExpressions)
                    {
                        yield return new List<ClauseLiteral>()
                        {
                            leftInner.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(leftInner as ExpressionTerm, false) :
                                new ClauseLiteral(leftInner.InnerExpressions[0] as ExpressionTerm, true),
                            rightInner.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(rightInner as ExpressionTerm, false) : 
                                new ClauseLiteral(rightInner.InnerExpressions[0] as ExpressionTerm, true)
                        };
                    }
                }
            }

        }

        /// <summary>
        /// Handles case of [(a & !b & ...) => (... | ... | ...)].
        /// </summary>
        /// <param name="left">Expression with AND-type like (a & !b & ...)</param>
        /// <param name="right">Expression with OR-type like (... | ... | ....)</param>
        /// <returns>New CNF</returns>
        private static IEnumerable<List<ClauseLiteral>> AndImplicationOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            // (a & !b) => (c | d) becomes the single clause (!a | b | c | d): the negated
            // conjuncts followed by the consequent's literals unchanged.
            if (!isLeftNegation)
            {
                List<ClauseLiteral> currentCnf = LeftAndListGenerationHelper(left);
                currentCnf.AddRange(RightOrListGenerationHelper(right));
                yield return currentCnf;
            }
            else
            {
                // !(a & b) => (c | d) is (a & b) | c | d. This gives one clause per antecedent
                // member, each holding that member plus every consequent literal: (a|c|d) and
                // (b|c|d).
                var currentCnf = RightOrListGenerationHelper(right);
                foreach (var cnf in LeftNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
        }

        /// <summary>
        /// Builds clauses for an AND antecedent against a negated OR; right is the OR found inside
        /// the NOT, not the NOT itself.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> AndImplicationNotOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            // ((a&b&c) => !(a1|b1|c1))
            if (!isLeftNegation)
            {
                var currentCnf = LeftAndListGenerationHelper(left);
                foreach (var cnf in RightNegationOrListGenerationHelper(right, currentCnf))
                {
                    yield return cnf;
                }
            }
            else
            {
                // !(a & b) => !(c | d) is (a & b) | (!c & !d), so each pair gives a clause holding
                // the antecedent member as written and the consequent member negated, for example
                // (a | !c).
                foreach (var innerLeft in left.InnerExpressions)
                {
                    foreach (var innerRight in right.InnerExpressions)
                    {
                        yield return new List<ClauseLiteral>()
                        {
                            innerLeft.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerLeft as ExpressionTerm, false) : 
                                new ClauseLiteral(innerLeft.InnerExpressions[0] as ExpressionTerm, true),
                            innerRight.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerRight as ExpressionTerm, true) : 
                                new ClauseLiteral(innerRight.InnerExpressions[0] as ExpressionTerm, false)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// right is the AND found inside the NOT. Both branches treat !(c &amp; d) as the
        /// disjunction (!c | !d), so the non-negated case gives the single clause (!a | !b | !c |
        /// !d).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> AndImplicationNotAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                var currentCnf = LeftAndListGenerationHelper(left);
                currentCnf.AddRange(RightNegationAndListGenerationHelper(right));
                yield return currentCnf;
            }
            else
            {
                // !(a & b) => !(c & d) gives one clause per antecedent member, each added to the
                // copied list !c, !d: (a | !c | !d) and (b | !c | !d).
                var currentCnf = RightNegationAndListGenerationHelper(right);
                foreach (var cnf in LeftNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
        }

        /// <summary>
        /// (a &amp; b) =&gt; x gives the single clause (!a | !b | x). With the negated antecedent,
        /// !(a &amp; b) =&gt; x gives (a | x) and (b | x).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> AndImplicationOneVariant(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                var currentCnf = LeftAndListGenerationHelper(left);
                currentCnf.Add(OneVariantHelper(right));
                yield return currentCnf;
            }
            else
            {
                var currentCnf = new List<ClauseLiteral>()
                {
                    OneVariantHelper(right)
                };
                foreach (var cnf in LeftNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
        }

        /// <summary>
        /// The number of clauses is the product of the two member counts. For example, two
        /// antecedent members and three consequent members give six two-literal clauses (!l | r).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OrImplicationAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                // [a | b | !c] => [(r & p & !q) & (r1 & !p1 & q1)] always decomposes into 9 CNFs
                foreach (var innerLeft in left.InnerExpressions)
                {
                    foreach (var innerRight in right.InnerExpressions)
                    {
                        yield return new List<ClauseLiteral>()
                        {
                            innerLeft.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerLeft as ExpressionTerm, true) :
                                new ClauseLiteral(innerLeft.InnerExpressions[0] as ExpressionTerm, false),
                            innerRight.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerRight as ExpressionTerm, false) : 
                                new ClauseLiteral(innerRight.InnerExpressions[0] as ExpressionTerm, true)
                        };
                    }
                }
            }
            else
            {
                // !(a | b) => (c & d) is (a | b) | (c & d). This gives one clause per consequent
                // member, each starting with a copy of a and b: (a|b|c) and (a|b|d).
                var currentCnf = LeftNegationOrListGenerationHelper(left);
                foreach (var cnf in RightAndListGenerationHelper(right, currentCnf))
                {
                    yield return cnf;
                }
            }
        }

        /// <summary>
        /// (a | b) =&gt; (c | d) gives one clause per antecedent member.
        /// RightNegationAndListGenerationHelper adds that member negated to a copy of the
        /// consequent literals: (c|d|!a) and (c|d|!b).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OrImplicationOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                var currentCnf = RightOrListGenerationHelper(right);
                foreach (var cnf in RightNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
            else
            {
                // !(a | b) => (c | d) collapses to the single clause (a | b | c | d).
                var currentCnf = LeftNegationOrListGenerationHelper(left);
                currentCnf.AddRange(RightOrListGenerationHelper(right));
                yield return currentCnf;
            }
        }

        /// <summary>
        /// right is the OR found inside the NOT. (a | b) =&gt; !(c | d) is (!a &amp; !b) | (!c
        /// &amp; !d), so every pair gives a clause with both members negated, for example (!a |
        /// !c).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OrImplicationNotOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                foreach (var innerLeft in left.InnerExpressions)
                {
                    foreach (var innerRight in right.InnerExpressions)
                    {
                        yield return new List<ClauseLiteral>()
                        {
                            innerLeft.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerLeft as ExpressionTerm, true) : 
                                new ClauseLiteral(innerLeft.InnerExpressions[0] as ExpressionTerm, false),
                            innerRight.ExpressionType == ExpressionType.Term ? 
                                new ClauseLiteral(innerRight as ExpressionTerm, true) : 
                                new ClauseLiteral(innerRight.InnerExpressions[0] as ExpressionTerm, false)
                        };
                    }
                }

            }
            else
            {
                // !(a | b) => !(c | d) gives one clause per consequent member, each a copy of a
                // and b plus that member negated: (a|b|!c) and (a|b|!d).
                var currentCnf = LeftNegationOrListGenerationHelper(left);
                foreach (var cnf in RightNegationOrListGenerationHelper(right, currentCnf))
                {
                    yield return cnf;
                }
            }
        }

        /// <summary>
        /// (a | b) =&gt; !(c &amp; d): the consequent becomes the literal list !c, !d, and each
        /// antecedent member is added negated to its own copy, giving (!c|!d|!a) and (!c|!d|!b).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OrImplicationNotAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                var currentCnf = RightNegationAndListGenerationHelper(right);
                foreach (var cnf in RightNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
            else
            {
                // !(a | b) => !(c & d) collapses to the single clause (a | b | !c | !d).
                var currentCnf = LeftNegationOrListGenerationHelper(left);
                currentCnf.AddRange(RightNegationAndListGenerationHelper(right));
                yield return currentCnf;
            }
        }

        /// <summary>
        /// (a | b) =&gt; x gives (x | !a) and (x | !b). With the negated antecedent, !(a | b) =&gt;
        /// x gives the single clause (a | b | x).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OrImplicationOneVariant(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            if (!isLeftNegation)
            {
                var currentCnf = new List<ClauseLiteral>()
                {
                    OneVariantHelper(right)
                };
                foreach (var cnf in RightNegationAndListGenerationHelper(left, currentCnf))
                {
                    yield return cnf;
                }
            }
            else
            {
                var currentCnf = LeftNegationOrListGenerationHelper(left);
                currentCnf.Add(OneVariantHelper(right));
                yield return currentCnf;
            }
        }

        /// <summary>
        /// The left term's flag is true when the antecedent was not negated, so a =&gt; (c | d)
        /// becomes (!a | c | d) and !a =&gt; (c | d) becomes (a | c | d).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>();
            list.Add(new ClauseLiteral(left as ExpressionTerm, !isLeftNegation));
            list.AddRange(RightOrListGenerationHelper(right));
            yield return list;
        }

        /// <summary>
        /// a =&gt; (c &amp; d) gives (!a | c) and (!a | d); the one-literal list is copied for each
        /// consequent member.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>() { new ClauseLiteral(left as ExpressionTerm, !isLeftNegation) };
            foreach (var cnf in RightAndListGenerationHelper(right, list))
            {
                yield return cnf;
            }
        }

        /// <summary>
        /// a =&gt; !(c | d) gives (!a | !c) and (!a | !d), one clause per member of the OR found
        /// inside the NOT.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationNotOr(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>() { new ClauseLiteral(left as ExpressionTerm, !isLeftNegation) };
            foreach (var cnf in RightNegationOrListGenerationHelper(right, list))
            {
                yield return cnf;
            }
        }

        /// <summary>
        /// a =&gt; !(c &amp; d) gives the single clause (!a | !c | !d).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationNotAnd(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>() { new ClauseLiteral(left as ExpressionTerm, !isLeftNegation) };
            list.AddRange(RightNegationAndListGenerationHelper(right));
            yield return list;
        }

        /// <summary>
        /// a =&gt; !b gives (!a | !b). Here right is the whole NOT node, so the term is read from
        /// its first child.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationNotOneVariant(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>();
            list.Add(new ClauseLiteral(left as ExpressionTerm, !isLeftNegation));
            list.Add(new ClauseLiteral(right.InnerExpressions[0] as ExpressionTerm, true));
            yield return list;
        }

        /// <summary>
        /// a =&gt; b gives (!a | b), and !a =&gt; b gives (a | b).
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> OneVariantImplicationOneVariant(ExpressionBase left, ExpressionBase right, bool isLeftNegation = false)
        {
            var list = new List<ClauseLiteral>();
            list.Add(new ClauseLiteral(left as ExpressionTerm, !isLeftNegation));
            list.Add(new ClauseLiteral(right as ExpressionTerm, false));
            yield return list;
        }
        #endregion

        #region List generators
        /// <summary>
        /// Negates each conjunct, the form an AND antecedent takes on the left of an implication. A
        /// term gets the true flag and a NOT over a term gets false, so (a &amp; !b) becomes the
        /// literals !a, b. Any other member type throws NotSupportedException.
        /// </summary>
        private static List<ClauseLiteral> LeftAndListGenerationHelper(ExpressionBase expression)
        {
            var list = new List<ClauseLiteral>();
            foreach (var leftInner in expression.InnerExpressions)
            {
                switch (leftInner.ExpressionType)
                {
                    case ExpressionType.NOT:
                        list.Add(new ClauseLiteral(leftInner.InnerExpressions[0] as ExpressionTerm, false));
                        break;

                    case ExpressionType.Term:
                        list.Add(new ClauseLiteral(leftInner as ExpressionTerm, true));
                        break;

                    default:
                        throw new System.NotSupportedException();
                }
            }

            return list;
        }

        /// <summary>
        /// Shares the logic of RightOrListGenerationHelper, because a negated OR antecedent moves
        /// into the clause with its literals unchanged.
        /// </summary>
        private static List<ClauseLiteral> LeftNegationOrListGenerationHelper(ExpressionBase expression)
        {
            return RightOrListGenerationHelper(expression);
        }

        /// <summary>
        /// Shares the logic of LeftAndListGenerationHelper, because a NOT over an AND becomes the
        /// disjunction of its members, each negated.
        /// </summary>
        private static List<ClauseLiteral> RightNegationAndListGenerationHelper(ExpressionBase expression)
        {
            return LeftAndListGenerationHelper(expression);
        }
        /// <summary>
        /// Copies each disjunct's literal as written: a term gets the false flag and a NOT over a
        /// term gets true. Any other member type throws NotSupportedException. An OR with no
        /// members gives an empty list.
        /// </summary>
        private static List<ClauseLiteral> RightOrListGenerationHelper(ExpressionBase expression)
        {
            var list = new List<ClauseLiteral>();
            foreach (var member in expression.InnerExpressions)
            {
                switch (member.ExpressionType)
                {
                    case ExpressionType.NOT:
                        list.Add(new ClauseLiteral(member.InnerExpressions[0] as ExpressionTerm, true));
                        break;

                    case ExpressionType.Term:
                        list.Add(new ClauseLiteral(member as ExpressionTerm, false));
                        break;

                    default:
                        throw new System.NotSupportedException();
                }
            }

            return list;
        }

        /// <summary>
        /// For each member, yields a fresh copy of list with that member's literal appended, so the
        /// clauses never share one List instance and the caller's list is never modified. An
        /// expression with no members yields no clauses.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> RightAndListGenerationHelper(ExpressionBase expression, List<ClauseLiteral> list)
        {
            foreach (var member in expression.InnerExpressions)
            {
                yield return new List<ClauseLiteral>(list)
                {
                    member.ExpressionType == ExpressionType.Term ? 
                        new ClauseLiteral(member as ExpressionTerm, false) : 
                        new ClauseLiteral(member.InnerExpressions[0] as ExpressionTerm, true)
                };
            }
        }

        /// <summary>
        /// Produces the same clauses as RightAndListGenerationHelper, because each member of a
        /// negated AND antecedent joins the shared literals with its own sign.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> LeftNegationAndListGenerationHelper(ExpressionBase expression, List<ClauseLiteral> list)
        {
            foreach (var cnf in RightAndListGenerationHelper(expression, list))
            {
                yield return cnf;
            }
        }

        /// <summary>
        /// Works like RightAndListGenerationHelper but appends each member negated: a term gets
        /// true, and a NOT gets its inner term with false. Each clause is again a new copy of list.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> RightNegationOrListGenerationHelper(ExpressionBase expression, List<ClauseLiteral> list)
        {
            foreach (var member in expression.InnerExpressions)
            {
                yield return new List<ClauseLiteral>(list)
                {
                    member.ExpressionType == ExpressionType.Term ? 
                        new ClauseLiteral(member as ExpressionTerm, true) : 
                        new ClauseLiteral(member.InnerExpressions[0] as ExpressionTerm, false)
                };
            }
        }

        /// <summary>
        /// Produces the same clauses as RightNegationOrListGenerationHelper. The OR and AND cases
        /// above also use this overload to add each antecedent member, negated, to its own copy of
        /// a shared list.
        /// </summary>
        private static IEnumerable<List<ClauseLiteral>> RightNegationAndListGenerationHelper(ExpressionBase expression, List<ClauseLiteral> list)
        {
            foreach (var cnf in RightNegationOrListGenerationHelper(expression, list))
            {
                yield return cnf;
            }
        }

        /// <summary>
        /// Turns one operand into a literal. A term gets the false flag, a NOT gets its inner term
        /// with true, and anything else throws NotSupportedException.
        /// </summary>
        private static ClauseLiteral OneVariantHelper(ExpressionBase expression)
        {
            switch (expression.ExpressionType)
            {
                case ExpressionType.NOT:
                    return new ClauseLiteral(expression.InnerExpressions[0] as ExpressionTerm, true);

                case ExpressionType.Term:
                    return new ClauseLiteral(expression as ExpressionTerm, false);

                default:
                    throw new System.NotSupportedException();
            }
        }
        #endregion
    }
}
