/*
 * Turns a free-form logical expression into CNF clauses by brute force. GetClauses collects the
 * expression's terms and has ConvertConditionToExpression translate the expression tree into a
 * LINQ expression that reads each term's value from a bool[] by its index in that term list. It
 * compiles that expression and runs it on every row from GenerateTruthTable. Each row for which
 * the compiled function returns false yields one clause holding every term. ExactlyOne,
 * AtLeastOne, AtMostOne and IMPLICATION nodes are first rewritten into AND/OR/NOT trees, so only
 * those three operators reach the compiled code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// TableTruthConverter-method of converting free-form expression to CNF, described here: https://gamedev.ru/code/articles/KNF_Inside
    /// </summary>
    internal class ExpressionToCnfTruthTableConverter : ToCnfConverter
    {
        public ExpressionToCnfTruthTableConverter(ExpressionBase freeFormExpression)
            : base(freeFormExpression)
        {
        }

        /// <summary>
        /// Returns list of clauses because expression in CNF this is long chain of disjunctions - clauses, which joined by conjunctions
        /// </summary>
        public override IEnumerable<List<ClauseLiteral>> GetClauses()
        {
            // A non-term node with no children, or a logical node whose InnerTerms is empty,
            // yields an empty clause list, so nothing is compiled or tabulated.
            if (expression.ExpressionType != ExpressionType.Term &&
                (expression.InnerExpressions.Count == 0 ||
                 (expression as ExpressionLogical)?.InnerTerms.Count == 0))
            {
                return new List<List<ClauseLiteral>>();
            }

            var arrayParameter = Expression.Parameter(typeof(bool[]), "args");
            // This list fixes the column order: the term at index k is read from args[k] by the
            // lambda and from column k of each truth-table row, so the same list is passed to the
            // converter and used for the table width.
            var terms = expression.ExpressionType == ExpressionType.Term
                ? new List<ExpressionTerm> {expression as ExpressionTerm}
                : (expression as ExpressionLogical).InnerTerms;

            var body = ConvertConditionToExpression(expression, terms, arrayParameter);
            // Compiling once lets the same delegate be called for all 2^n rows; with 3 terms that
            // is 8 calls.
            var func = Expression.Lambda<Func<bool[], bool>>(body, arrayParameter).Compile();
            var truthTable = GenerateTruthTable(terms.Count);
            var columnsCount = truthTable.Length;
            var result = new Dictionary<int, bool>();
            for (var j = 0; j < columnsCount; ++j)
            {
                result.Add(j, func(truthTable[j]));
            }

            // Only falsifying rows produce clauses. For a AND b with terms [a, b], rows 0, 1 and 2
            // ([F,F], [T,F], [F,T]) return false and give three clauses, while row 3 [T,T] gives
            // none.
            var zeros = result.Where(x => x.Value == false);
            var clauses = new List<List<ClauseLiteral>>();
            foreach (var res in zeros)
            {
                var arrayOfValues = truthTable[res.Key];
                var clause = new List<ClauseLiteral>();
                for (var i = 0; i < terms.Count; ++i)
                {
                    // Each clause holds one literal per term, in term order, carrying that term's
                    // value from the falsifying row; the last argument is false in every case
                    // here.
                    clause.Add(new ClauseLiteral(terms[i], arrayOfValues[i], false));
                }

                clauses.Add(clause);
            }

            return clauses;
        }

        /// <summary>
        /// Converts free-form expression to CSharp lambda
        /// </summary>
        /// <param name="expression">free-form expression</param>
        /// <param name="terms">list of terms</param>
        /// <param name="arrayParameter">Parameter, which represents the number of truth tables and it's converted to args-array in lambda</param>
        /// <returns>CSharp lambda expression</returns>
        private Expression ConvertConditionToExpression(ExpressionBase expression, List<ExpressionTerm> terms, ParameterExpression arrayParameter)
        {
            if (expression.ExpressionType != ExpressionType.Term)
            {
                // Direct term children are split from nested nodes, nested logical nodes whose
                // InnerTerms is empty are dropped, and the rest are rebuilt with the terms first,
                // which leaves AND and OR results unchanged.
                var conditions =
                    expression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term).Cast<ExpressionTerm>().ToList();
                var otherConditions =
                    expression.InnerExpressions.Where(x => x.ExpressionType != ExpressionType.Term && (x as ExpressionLogical)?.InnerTerms.Count != 0).ToList();
                switch (expression.ExpressionType)
                {
                    case ExpressionType.AND:
                        return GetExpressionBySpecificOperation(ExpressionType.AND, conditions, otherConditions, terms, arrayParameter);
                    case ExpressionType.OR:
                        return GetExpressionBySpecificOperation(ExpressionType.OR, conditions, otherConditions, terms, arrayParameter);
                    case ExpressionType.ExactlyOne:
                        // The counting operators are expanded into new AND/OR/NOT trees over the
                        // same children and then converted recursively.
                        return ConvertConditionToExpression(GetExpressionExactlyOne(expression.InnerExpressions), terms, arrayParameter);
                    case ExpressionType.AtLeastOne:
                        return ConvertConditionToExpression(GetExpressionAtLeastOne(expression.InnerExpressions), terms, arrayParameter);
                    case ExpressionType.AtMostOne:
                        return ConvertConditionToExpression(GetExpressionAtMostOne(expression.InnerExpressions), terms, arrayParameter);
                    case ExpressionType.NOT:
                        return Expression.Not(ConvertConditionToExpression(expression.InnerExpressions[0], terms, arrayParameter));
                    case ExpressionType.IMPLICATION:
                        // A → B is rebuilt as (NOT A) OR B and converted again, so implication
                        // goes through the OR path; only the first two children are used.
                        var implication = new ExpressionLogical(ExpressionType.OR);
                        var negative = new ExpressionLogical(ExpressionType.NOT);
                        negative.InnerExpressions.Add(expression.InnerExpressions[0]);
                        implication.InnerExpressions.Add(negative);
                        implication.InnerExpressions.Add(expression.InnerExpressions[1]);
                        return ConvertConditionToExpression(implication, terms, arrayParameter);
                    default:
                        throw new ArgumentOutOfRangeException(expression.ExpressionType.ToString());
                }
            }

            // A term becomes args[index], where index is its position in the term list.
            return Expression.ArrayIndex(arrayParameter, Expression.Constant(terms.IndexOf(expression as ExpressionTerm)));
        }

        /// <summary>
        /// Builds one AND per child, keeping child i as it is and negating all others, then ORs
        /// them: for a, b, c this gives (a ∧ ¬b ∧ ¬c) ∨ (¬a ∧ b ∧ ¬c) ∨ (¬a ∧ ¬b ∧ c), true only
        /// when exactly one child is true.
        /// </summary>
        private static ExpressionLogical GetExpressionExactlyOne(List<ExpressionBase> innerExpressions)
        {
            var newExpression = new ExpressionLogical(ExpressionType.OR);
            for (var i = 0; i < innerExpressions.Count; ++i)
            {
                var innerExpression = new ExpressionLogical(ExpressionType.AND);
                for (var j = 0; j < innerExpressions.Count; ++j)
                {
                    var tempExpression = innerExpressions[j];
                    if (i != j)
                    {
                        tempExpression = new ExpressionLogical(ExpressionType.NOT) {InnerExpressions = {tempExpression}};
                    }

                    innerExpression.InnerExpressions.Add(tempExpression);
                }

                newExpression.InnerExpressions.Add(innerExpression);
            }

            return newExpression;
        }

        /// <summary>
        /// Builds NOT(AND of NOT each child), which by De Morgan's law is true when any child is
        /// true; for a, b it is ¬(¬a ∧ ¬b).
        /// </summary>
        private static ExpressionLogical GetExpressionAtLeastOne(List<ExpressionBase> innerExpressions)
        {
            var notExpr = new ExpressionLogical(ExpressionType.NOT);
            var andExpr = new ExpressionLogical(ExpressionType.AND);
            foreach (var condition in innerExpressions)
            {
                var notCondition = new ExpressionLogical(ExpressionType.NOT);
                notCondition.InnerExpressions.Add(condition);
                andExpr.InnerExpressions.Add(notCondition);
            }

            notExpr.InnerExpressions.Add(andExpr);
            return notExpr;
        }

        /// <summary>
        /// Adds to the ExactlyOne disjunction one more branch in which every child is false, so the
        /// result is true when zero or one child is true.
        /// </summary>
        private static ExpressionLogical GetExpressionAtMostOne(List<ExpressionBase> innerExpressions)
        {
            var exactly = GetExpressionExactlyOne(innerExpressions);
            var andExpr = new ExpressionLogical(ExpressionType.AND);
            foreach (var condition in innerExpressions)
            {
                var notCondition = new ExpressionLogical(ExpressionType.NOT);
                notCondition.InnerExpressions.Add(condition);
                andExpr.InnerExpressions.Add(notCondition);
            }

            exactly.InnerExpressions.Add(andExpr);
            return exactly;
        }

        /// <summary>
        /// Folds all term children and then all nested children left to right with one operator:
        /// AND over terms [a, b] and nested node n gives (a AND b) AND n. If both lists are empty
        /// the result is null.
        /// </summary>
        private Expression GetExpressionBySpecificOperation(ExpressionType operation,
            List<ExpressionTerm> variants, List<ExpressionBase> otherConditions, List<ExpressionTerm> terms,
            ParameterExpression arrayParameter)
        {
            var i = 0;
            Expression generatedExpression = null;

            // gets indexes of added terms from variant-list
            if (variants.Count != 0)
            {
                generatedExpression = Expression.ArrayIndex(arrayParameter, Expression.Constant(terms.IndexOf(variants[i++])));
                for (; i < variants.Count; ++i)
                {
                    var constant = Expression.ArrayIndex(arrayParameter, Expression.Constant(terms.IndexOf(variants[i])));
                    generatedExpression = MethodByOperator(operation, generatedExpression, constant);
                }
            }

            //gets converted expressions from list of other-condition
            if (otherConditions.Count != 0)
            {
                i = 0;
                var converted = ConvertConditionToExpression(otherConditions[i++], terms, arrayParameter);
                // When there were no term children, the first nested expression starts the chain
                // instead of being joined to null.
                generatedExpression = generatedExpression != null ? MethodByOperator(operation, generatedExpression, converted) : converted;
                for (; i < otherConditions.Count; ++i)
                {
                    converted = ConvertConditionToExpression(otherConditions[i], terms, arrayParameter);
                    generatedExpression = MethodByOperator(operation, generatedExpression, converted);
                }
            }

            return generatedExpression;
        }

        private static Expression MethodByOperator(ExpressionType operation, Expression arg1, Expression arg2)
        {
            switch (operation)
            {
                case ExpressionType.AND:
                    // Expression.And and Expression.Or on bool operands are the non-short-circuit
                    // & and |, so both sides are always evaluated.
                    return Expression.And(arg1, arg2);
                case ExpressionType.OR:
                    return Expression.Or(arg1, arg2);
                default:
                    throw new ArgumentOutOfRangeException(operation.ToString());
            }
        }

        /// <summary>
        /// gets the truth table for the <paramref name="columsCount"/> terms
        /// </summary>
        /// <param name="columsCount">count of terms</param>
        /// <returns>truth table 2^n * n, which is two-dimensional bool[]</returns>
        private static bool[][] GenerateTruthTable(int columsCount)
        {
            // There are 2^n rows for n terms, so the table doubles with each added term; zero
            // terms give a single empty row.
            var size = Math.Pow(2, columsCount);
            var result = new List<bool[]>();
            for (var i = 0; i < size; i++)
            {
                var current = new List<bool>();
                for (var j = 0; j < columsCount; j++)
                {
                    // Column j is bit j of the row number, so row i spells i in binary with the
                    // lowest bit first: for 2 terms, row 1 is [true, false] and row 2 is [false,
                    // true].
                    current.Add(((i >> j) & 1) == 1);
                }

                result.Add(current.ToArray());
            }

            return result.ToArray();
        }
    }
}
