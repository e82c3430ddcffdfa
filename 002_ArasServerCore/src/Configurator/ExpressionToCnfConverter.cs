using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Convert free-form expression to Clausal form of conjunctive normal form
  /// </summary>
  internal class ExpressionToCnfConverter : ToCnfConverter
  {
    /// <summary>
    /// Equality used by Distinct in ApplyAbsorptionLaw: a term equals a group that absorbs it, so
    /// the group is dropped when the term comes first.
    /// </summary>
    private sealed class AbsorptionLawExpressionEqualityComparer : IEqualityComparer<ExpressionBase>
    {
      private readonly ExpressionType parentExpressionType;

      internal AbsorptionLawExpressionEqualityComparer(ExpressionType parentExpressionType)
      {
        // Absorption is only defined between a parent group and its members, so a bare term cannot
        // be a parent.
        if (parentExpressionType == ExpressionType.Term)
        {
          throw new System.NotSupportedException();
        }

        this.parentExpressionType = parentExpressionType;
      }

      public bool Equals(ExpressionBase x, ExpressionBase y)
      {
        // Null never matches, so Distinct keeps every null entry.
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

        // Only the term-first direction is checked, so the order in which Distinct sees items
        // decides what is absorbed; ApplyAbsorptionLaw sorts first for that reason.
        if (xTerm != null && (parentExpressionType == ExpressionType.AND && (y.ExpressionType == ExpressionType.OR || y.ExpressionType == ExpressionType.AtLeastOne) || (parentExpressionType == ExpressionType.OR && (y.ExpressionType == ExpressionType.AND))))
        {
          return y.InnerExpressions.Any(inner => inner.ExpressionType == ExpressionType.Term && (inner as ExpressionTerm).Equals(xTerm));
        }

        return false;
      }

      /// <summary>
      /// A constant hash puts every item in one bucket, forcing Distinct to call Equals for each
      /// pair, which the asymmetric match needs; cost is quadratic in group size.
      /// </summary>
      public int GetHashCode(ExpressionBase obj)
      {
        return 1;
      }
    }

    public ExpressionToCnfConverter(ExpressionBase freeFormExpression)
    : base(freeFormExpression)
    { }

    public override IEnumerable<List<KeyValuePair<ExpressionTerm, bool>>> GetClauses()
    {
      // A logical root with no inner expressions or no terms yields no clauses, so the solver gets
      // no constraint from it.
      if ((expression.ExpressionType != ExpressionType.Term && (expression.InnerExpressions.Count == 0 || (expression as ExpressionLogical)?.InnerTerms.Count == 0)))
      {
        return new List<List<KeyValuePair<ExpressionTerm, bool>>>();
      }

      // correct the expression term by term
      // apply Distributive Rules on expression to get CNF
      var simplyfiedExpression = expression;
      // Already simplified input skips all rewriting and goes straight to clause extraction.
      if (!IsExpressionSimplyfied(expression))
      {
        var transformedExpression = RunTransformation(expression);
        simplyfiedExpression = AvoidExcessNesting(transformedExpression, isRoot: true);

        // Absorption works on a group's members, so a lone term or NOT is left as is.
        if (simplyfiedExpression.ExpressionType != ExpressionType.Term && simplyfiedExpression.ExpressionType != ExpressionType.NOT)
        {
          simplyfiedExpression = ApplyAbsorptionLaw(simplyfiedExpression);
        }
      }

      return GetClausesFromSimplyfiedExpression(simplyfiedExpression);
    }

    /// <summary>
    /// Expects the simplified shape: Term, NOT of a Term, AND of terms, NOTs and ORs, a flat OR, or
    /// a cardinality group of terms. Each clause is a list of (term, polarity) pairs, false meaning
    /// negated.
    /// </summary>
    private IEnumerable<List<KeyValuePair<ExpressionTerm, bool>>> GetClausesFromSimplyfiedExpression(ExpressionBase simplyfiedExpression)
    {
      var clauses = new List<List<KeyValuePair<ExpressionTerm, bool>>>();

      switch (simplyfiedExpression.ExpressionType)
      {
        case ExpressionType.Term:
          clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>
          {
            new KeyValuePair<ExpressionTerm, bool>(simplyfiedExpression as ExpressionTerm, true)
          });
          break;
        case ExpressionType.NOT:
          // Only NOT(Term(x)) hsa to be handled here -> NOT!(Term(x)) should be treated during transformation
          clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>
          {
            new KeyValuePair<ExpressionTerm, bool>(simplyfiedExpression.InnerExpressions[0] as ExpressionTerm, false)
          });
          break;
        case ExpressionType.AND:
          // Assume recursive call to be OR
          foreach (var expr in simplyfiedExpression.InnerExpressions)
          {
            switch (expr.ExpressionType)
            {
              case ExpressionType.Term:
                clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>()
                {
                  new KeyValuePair<ExpressionTerm, bool>(expr as ExpressionTerm, true)
                });
                break;
              case ExpressionType.NOT:
                clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>()
                {
                  new KeyValuePair<ExpressionTerm, bool>(expr.InnerExpressions[0] as ExpressionTerm, false)
                });
                break;
              // An OR inside AND becomes one clause of its own via the OR case below.
              case ExpressionType.OR:
              case ExpressionType.ExactlyOne:
              case ExpressionType.AtLeastOne:
              case ExpressionType.AtMostOne:
                // OR means all inner expressions are considered equal regardless operator ! is present or not
                clauses.AddRange(GetClausesFromSimplyfiedExpression(expr));
                break;
            }
          }

          break;
        case ExpressionType.OR:
          var orClause = new List<KeyValuePair<ExpressionTerm, bool>>();
          // Only terms and NOTs are copied into the clause; any other member of the OR is skipped.
          foreach (var expr in simplyfiedExpression.InnerExpressions)
          {
            switch (expr.ExpressionType)
            {
              case ExpressionType.NOT:
                var notInnerExpr = expr.InnerExpressions.FirstOrDefault();
                orClause.Add(new KeyValuePair<ExpressionTerm, bool>(notInnerExpr as ExpressionTerm, false));
                break;
              case ExpressionType.Term:
                orClause.Add(new KeyValuePair<ExpressionTerm, bool>(expr as ExpressionTerm, true));
                break;
            }
          }

          clauses.Add(orClause);
          break;
        // Exactly one = at most one plus at least one. For terms a, b, c: (¬a∨¬b), (¬a∨¬c),
        // (¬b∨¬c), then (a∨b∨c).
        case ExpressionType.ExactlyOne:
          var exactIterm = (simplyfiedExpression as ExpressionLogical).InnerTerms;
          for (var i = 0; i < exactIterm.Count; i++)
          {
            for (var j = i + 1; j < exactIterm.Count; j++)
            {
              clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>()
              {
                new KeyValuePair<ExpressionTerm, bool>(exactIterm[i], false),
                new KeyValuePair<ExpressionTerm, bool>(exactIterm[j], false)
              });
            }
          }

          // ToDictionary throws if the same term appears twice in the group.
          clauses.Add(exactIterm.ToDictionary(term => term, term => true).ToList());
          break;
        case ExpressionType.AtLeastOne:
          // Must have at least one property {expression_Item_Property_id_CQA} → In (Select…)
          clauses.Add((simplyfiedExpression as ExpressionLogical).InnerTerms.Select(term => new KeyValuePair<ExpressionTerm, bool>(term, true)).ToList());
          break;
        case ExpressionType.AtMostOne:
          // { ¬(property_a∧property_b) | all sets with each 2 items}
          var atMostIterm = (simplyfiedExpression as ExpressionLogical).InnerTerms;
          // One clause per pair: n terms give n(n-1)/2 clauses, e.g. 4 terms give 6.
          for (var i = 0; i < atMostIterm.Count; i++)
          {
            for (var j = i + 1; j < atMostIterm.Count; j++)
            {
              clauses.Add(new List<KeyValuePair<ExpressionTerm, bool>>()
              {
                new KeyValuePair<ExpressionTerm, bool>(atMostIterm[i], false),
                new KeyValuePair<ExpressionTerm, bool>(atMostIterm[j], false)
              });
            }
          }

          break;
      }

      return clauses;
    }

    /// <summary>
    /// First round of transformation:
    /// <br/> => 1. Implication is eliminated
    /// <br/> => 2. Logical NOT is distributed with terms, ignore & Apply De-Morgan's law
    /// </summary>
    /// <param name="rootExpression">the root expression</param>
    /// <returns>an expression that consist of valid logical operator</returns>
    private ExpressionBase RunTransformation(ExpressionBase rootExpression)
    {
      // Inner expressions are transformed one by one under a new node of the root's type; logical
      // children with no terms are dropped.
      ExpressionBase transformedExpression;
      if (rootExpression.ExpressionType == ExpressionType.Term || rootExpression.ExpressionType == ExpressionType.IMPLICATION || rootExpression.ExpressionType == ExpressionType.NOT)
      {
        transformedExpression = Transform(rootExpression);
      }
      else
      {
        transformedExpression = new ExpressionLogical(rootExpression.ExpressionType);
        foreach (var freeFormExpression in rootExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || (x as ExpressionLogical)?.InnerTerms.Count != 0))
        {
          var expression = Transform(freeFormExpression);
          transformedExpression.InnerExpressions.Add(expression);
        }
      }

      return transformedExpression;
    }

    /// <summary>
    /// Distribute negation in expression on left and right side of an negatable logical operator
    /// </summary>
    /// <param name="freeFormExpression"> current expression to distribute negation</param>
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
          var transformedExpression = new ExpressionLogical(freeFormExpression.ExpressionType);
          // Same empty-group filter as RunTransformation, applied at every level.
          foreach (var innerExpression in freeFormExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || (x as ExpressionLogical)?.InnerTerms.Count != 0))
          {
            var expression = Transform(innerExpression);
            transformedExpression.InnerExpressions.Add(expression);
          }

          return transformedExpression;
      }
    }

    private ExpressionBase ImplicationTransformation(ExpressionBase freeFormExpression)
    {
      // (a => b) == !a v b
      var negation = new ExpressionLogical(ExpressionType.NOT);
      // Index 0 is taken as the premise and index 1 as the conclusion; other inner expressions are
      // ignored.
      negation.InnerExpressions.Add(freeFormExpression.InnerExpressions[0]); // Negate left expression

      var negatedLeftSide = Transform(negation);
      var updatedRightSide = Transform(freeFormExpression.InnerExpressions[1]);
      return new ExpressionLogical(ExpressionType.OR)
      {
        InnerExpressions = { negatedLeftSide, updatedRightSide }
      };
    }

    /// <summary>
    /// Remove negation from expression based on type of logical expression
    /// </summary>
    /// <param name="freeFormExpression">Logical Expression</param>
    private ExpressionBase RemoveNegationFromGroups(ExpressionBase freeFormExpression)
    {
      // Only the first inner expression is read; a NOT is assumed to wrap exactly one.
      switch (freeFormExpression.InnerExpressions[0].ExpressionType)
      {
        case ExpressionType.Term:
          // No change for Single Condition
          return freeFormExpression;
        case ExpressionType.NOT:
          // Double negation is removed
          var notInnerExpression = freeFormExpression.InnerExpressions[0].InnerExpressions[0];
          return Transform(notInnerExpression);
        case ExpressionType.AND:
          // Applying De-Morgan's Law to covert AND group to OR group
          return GetTransformedNegationExpression(ExpressionType.OR, freeFormExpression.InnerExpressions[0].InnerExpressions);
        case ExpressionType.OR:
          // Applying De-Morgan's Law to convert OR group to AND group
          return GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions);
        // !(a -> b) becomes a AND !b.
        case ExpressionType.IMPLICATION:
          var negatedConsequent = new ExpressionLogical(ExpressionType.NOT);
          negatedConsequent.InnerExpressions.Add(freeFormExpression.InnerExpressions[0].InnerExpressions[1]);
          return Transform(new ExpressionLogical(ExpressionType.AND) { InnerExpressions = { freeFormExpression.InnerExpressions[0].InnerExpressions[0], negatedConsequent } });
        case ExpressionType.AtLeastOne:
          return GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions);
        case ExpressionType.AtMostOne:
          return GetPairConjunctions(freeFormExpression.InnerExpressions[0].InnerExpressions);
        case ExpressionType.ExactlyOne:
          var notExactlyOne = GetPairConjunctions(freeFormExpression.InnerExpressions[0].InnerExpressions);
          notExactlyOne.InnerExpressions.Add(GetTransformedNegationExpression(ExpressionType.AND, freeFormExpression.InnerExpressions[0].InnerExpressions));
          return notExactlyOne;
        // For any other group type the negation is dropped and only the group itself is
        // transformed.
        default:
          return Transform(freeFormExpression.InnerExpressions[0]);
      }
    }

    private ExpressionBase GetTransformedNegationExpression(ExpressionType expressionOperator, List<ExpressionBase> innerExpressions)
    {
      var transformedExpression = new ExpressionLogical(expressionOperator);
      foreach (var expression in innerExpressions)
      {
        var negatedExpression = new ExpressionLogical(ExpressionType.NOT);
        negatedExpression.InnerExpressions.Add(expression);

        // Each member is wrapped in NOT and transformed again, so nested negations are pushed down
        // to terms.
        var expressionBase = Transform(negatedExpression);
        transformedExpression.InnerExpressions.Add(expressionBase);
      }

      return transformedExpression;
    }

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
    /// 1. Avoid Excess Nesting of logical consecutive logical operator
    /// <br/> => i.e Terms who are connected by
    /// <br/>   => OR - (a OR b) -> Treated as (a,b)
    /// <br/>   => AND - (a AND b) -> Treated as (a,b) 
    /// <br/> 2. Apply Distributive Rules - A ∨ (B ∧ C) = (A ∨ B) ∧ (A ∨ C)
    /// <br/> Apply expression wise - Two phase Distribution: 
    /// <br/> Phase 1 - process inner expressions
    /// <br/> Phase 2 - process outer expressions
    /// <br/> i.e A or (B ∧ C and D) <br/>Phase 1 (INNER)=> B and C, C and D <br/> Phase 2 (OUTER) => (A or B) and (A or C) and (A or D)
    /// </summary>
    /// <param name="freeFormExpression">transformed expression</param>
    /// <param name="isRoot">flag to indicate if first recursive call to mark end of phase</param>
    /// <param name="ignoreNegationAndDistributive">For second phase flag to indicate only Avoid Excess Nesting</param>
    /// <returns>an expression consist of valid logical operator -> Term, AND, OR, NOT</returns>
    private ExpressionBase AvoidExcessNesting(ExpressionBase freeFormExpression, bool isRoot = false, bool ignoreNegationAndDistributive = false)
    {
      // Two passes: a root call flattens and distributes, then flattens the distributed result
      // once more without distributing.
      var type = freeFormExpression.ExpressionType;
      if (type == ExpressionType.Term || type == ExpressionType.NOT)
      {
        return freeFormExpression;
      }
      else
      {
        ExpressionBase cleanedExpression = new ExpressionLogical(type);
        foreach (var innerExpression in freeFormExpression.InnerExpressions)
        {
          // Children are never treated as roots, so only the outermost call runs the second pass.
          var expression = AvoidExcessNesting(innerExpression, isRoot: false);
          if (expression != null)
          {
            expression = ApplyIdempotentLaw(expression); // 1. Application of Idempotent Law
            // A child of the same type is merged in: AND(a, AND(b, c)) becomes AND(a, b, c).
            if (expression.ExpressionType == type)
            {
              cleanedExpression.InnerExpressions.AddRange(expression.InnerExpressions);
            }
            else
            {
              cleanedExpression.InnerExpressions.Add(expression);
            }
          }
        }

        if (!ignoreNegationAndDistributive)
        {
          // 2.1 Handle with negation i.e !(a OR b) should be treated as !a AND !b and vice versa
          // 2.2 Distribute and split two phase as mentioned above
          cleanedExpression = ApplyDistributiveRules(cleanedExpression);
        }

        if (isRoot)
        {
          if (cleanedExpression != null)
          {
            // Second phase = Avoid Excess Nesting for distributed nested expressions
            cleanedExpression = AvoidExcessNesting(cleanedExpression, isRoot: false, ignoreNegationAndDistributive: true);
          }

          // Keeps the root non-null so later steps always get an expression.
          cleanedExpression = cleanedExpression ?? new ExpressionLogical(type);
        }

        return cleanedExpression;
      }
    }

    private ExpressionBase ApplyIdempotentLaw(ExpressionBase freeFormExpression)
    {
      if (freeFormExpression.ExpressionType == ExpressionType.Term || freeFormExpression.ExpressionType == ExpressionType.NOT)
      {
        return freeFormExpression;
      }

      // Idempotent Law - (A v A) -> A OR (A ∧ A) -> A
      // PURPOSE - Used to remove duplicate Terms in Logical Expression
      ExpressionBase idempotentExpression = new ExpressionLogical(freeFormExpression.ExpressionType);
      foreach (var expression in freeFormExpression.InnerExpressions)
      {
        var addNewTerm = true;
        if (expression.ExpressionType == ExpressionType.Term)
        {
          var innerExpressionTerm = expression as ExpressionTerm;
          if (idempotentExpression.InnerExpressions.Any(x => x.ExpressionType == ExpressionType.Term && (x as ExpressionTerm).Equals(innerExpressionTerm)))
          {
            addNewTerm = false;
          }
        }

        if (addNewTerm)
        {
          idempotentExpression.InnerExpressions.Add(expression);
        }
      }

      // A group left with one term or NOT is replaced by that member: OR(a, a) becomes a.
      if (idempotentExpression.ExpressionType != ExpressionType.Term && idempotentExpression.ExpressionType != ExpressionType.NOT && idempotentExpression.InnerExpressions.Count == 1)
      {
        var singleExpression = idempotentExpression.InnerExpressions.FirstOrDefault();
        if (singleExpression.ExpressionType == ExpressionType.Term || singleExpression.ExpressionType == ExpressionType.NOT)
        {
          idempotentExpression = singleExpression;
        }
      }

      return idempotentExpression;
    }

    /// <summary>
    /// Apply distribution rules for single Expression
    /// <br/>
    /// A ∨ (B ∧ C) = (A ∨ B) ∧ (A ∨ C) => Distributes And to both outside the bracket
    /// <br/>OR 
    /// <br/>A ∧ (B ∨ C) = (A ∧ B) ∨ (A ∧ C) => Distributes OR to both side outside the bracket
    /// <br/>
    /// <br/>i.e A ∨ (B ∧ C) -> [(A ∨ B).Or(A ∨ C)].AND([B.And(C), variants]) 
    /// <br/>=> Sub - [A or B, A or C].And([B.And(C), All Variants combination i.e. a, b, c, d])
    /// <br/>OR
    /// <br/>A ∧ (B ∨ C) -> [(A ∧ B).Or(A ∧ C)].Or([B.Or(C), variants]) 
    /// <br/>=> Sub - [A And B, A And C].Or([B.Or(C), All Variants combination  i.e. a & b | a & c | c & d])
    /// </summary>
    /// <param name="freeFormExpression">freeFormExpression which has to be distributed</param>
    private ExpressionBase ApplyDistributiveRules(ExpressionBase freeFormExpression)
    {
      // The HashSet uses reference equality unless ExpressionBase overrides it, so structurally
      // equal members may both stay.
      var variants = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT));
      // Recursion stops here; each distribution pass must reach CNF or an all-term group,
      // otherwise it does not end.
      if (IsExpressionInCNF(freeFormExpression) || variants.Count == freeFormExpression.InnerExpressions.Count)
      {
        // if expression if full cnf or
        // if all expression are variants no distribution required as expression is already in its simple form
        return freeFormExpression;
      }

      var conjunctions = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(expr => expr.ExpressionType == ExpressionType.AND));
      var disjunctions = new HashSet<ExpressionBase>(freeFormExpression.InnerExpressions.Where(expr => expr.ExpressionType == ExpressionType.OR));
      switch (freeFormExpression.ExpressionType)
      {
        case ExpressionType.AND:
          // For AND only bare members and OR children are passed; AND children are left out.
          return ApplyDistributiveRulesForConjunction(variants, disjunctions);
        case ExpressionType.OR:
          return ApplyDistributiveRulesForDisjunction(variants, conjunctions, disjunctions);
        default:
          return freeFormExpression;
      }
    }

    /// <summary>
    /// Builds an AND of ORs. With variants: OR(a, AND(b, c)) becomes AND(OR(a, b), OR(a, c)).
    /// Without: one OR per combination of members taken from each AND child, plus the original OR
    /// children.
    /// </summary>
    private ExpressionBase ApplyDistributiveRulesForDisjunction(HashSet<ExpressionBase> variants, HashSet<ExpressionBase> conjunctions, HashSet<ExpressionBase> disjunctions)
    {
      var distributedExpression = new ExpressionLogical(ExpressionType.AND);
      if (variants.Count > 0)
      {
        foreach (var combination in ExpressionCombinator.GetCombinations(conjunctions.Select(x => x.InnerExpressions.ToArray()).ToArray()).Select(item => item.ToArray()).ToList())
        {
          var distributedConjunction = new ExpressionLogical(ExpressionType.OR);
          distributedConjunction.InnerExpressions.AddRange(variants);
          distributedConjunction.InnerExpressions.AddRange(combination);
          distributedExpression.InnerExpressions.Add(distributedConjunction);
        }
      }
      else
      {
        // Multiple expression Distribution possible - distribute all expression
        foreach (var combination in ExpressionCombinator.GetCombinations(conjunctions.Select(x => x.InnerExpressions.ToArray()).ToArray()).Select(item => item.ToArray()).ToList())
        {
          var combinationExpression = new ExpressionLogical(ExpressionType.OR);
          foreach (var expression in combination)
          {
            combinationExpression.InnerExpressions.Add(expression);
          }

          distributedExpression.InnerExpressions.Add(combinationExpression);
        }

        distributedExpression.InnerExpressions.AddRange(disjunctions);
      }

      // Output goes through distribution again until it is in CNF.
      return ApplyDistributiveRules(distributedExpression);
    }

    /// <summary>
    /// Builds an OR of ANDs: AND(a, OR(b, c)) becomes OR(AND(a, b), AND(a, c)).
    /// </summary>
    private ExpressionBase ApplyDistributiveRulesForConjunction(HashSet<ExpressionBase> variants, HashSet<ExpressionBase> disjunctions)
    {
      var distributedExpression = new ExpressionLogical(ExpressionType.OR);
      if (variants.Count > 0)
      {
        foreach (var disjunction in disjunctions)
        {
          foreach (var expression in disjunction.InnerExpressions)
          {
            var distributedDisjunction = new ExpressionLogical(ExpressionType.AND);
            distributedDisjunction.InnerExpressions.AddRange(variants);
            distributedDisjunction.InnerExpressions.Add(expression);
            distributedExpression.InnerExpressions.Add(distributedDisjunction);
          }
        }
      }
      else
      {
        // Multiple expression Distribution possible - distribute all expression
        foreach (var distributedDisjunction in disjunctions)
        {
          var combinationExpression = new ExpressionLogical(ExpressionType.AND);
          combinationExpression.InnerExpressions.AddRange(distributedDisjunction.InnerExpressions);
          distributedExpression.InnerExpressions.Add(combinationExpression);
        }
      }

      return ApplyDistributiveRules(distributedExpression);
    }

    /// <summary>
    /// Clean the free form with Absorption Law
    /// <br/>"A ∧ (A ∨ B) = A - Absorption Law"
    /// </summary>
    /// <param name="freeFormExpression">Source to be cleaned and simplified</param>
    private static ExpressionBase ApplyAbsorptionLaw(ExpressionBase freeFormExpression)
    {
      // Make expression sorted such that X and X or & X v (X ∧ Y)  => X is predominant
      var comparer = new ExpressionSortComparer();
      // Sorts in place, so the caller's expression is reordered as well.
      freeFormExpression.InnerExpressions.Sort(comparer);

      var cleanedExpression = new ExpressionLogical(freeFormExpression.ExpressionType);
      var comparerInstance = new AbsorptionLawExpressionEqualityComparer(freeFormExpression.ExpressionType);
      cleanedExpression.InnerExpressions.AddRange(freeFormExpression.InnerExpressions.Distinct(comparerInstance)); // Removes elements that are similar

      // For single values not to be included in lower level expression
      if (cleanedExpression.ExpressionType != ExpressionType.NOT && cleanedExpression.InnerExpressions.Count == 1)
      {
        return cleanedExpression.InnerExpressions.FirstOrDefault();
      }

      return cleanedExpression;
    }

    /// <summary>
    /// negative distribution of NOT is completed in expression i.e. Term.Count == InnerExpressions.Count
    /// </summary>
    /// <param name="expression">transformed expression</param>
    internal static bool IsExpressionSimplyfied(ExpressionBase expression)
    {
      // A NOT counts as simplified only if it wraps exactly one term.
      System.Func<ExpressionBase, bool> isSingleNegation = (exp) => exp.ExpressionType == ExpressionType.NOT && exp.InnerExpressions.Count() == 1 && exp.InnerExpressions[0].ExpressionType == ExpressionType.Term;
      System.Func<ExpressionBase, bool> isSingleTerm = (exp) => exp.ExpressionType == ExpressionType.Term;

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
          // AND may hold terms, single negations, or ORs that are themselves flat; deeper nesting
          // needs transformation.
          return expression.InnerExpressions.All(exp =>
          {
            // all inner expression are Terms or NOTs (or) all inner expressions are a single OR group with single term or NOT
            return isSingleTerm(exp) || isSingleNegation(exp) || (exp.ExpressionType == ExpressionType.OR && IsExpressionSimplyfied(exp));
          });
        case ExpressionType.OR:
          return expression.InnerExpressions.All(exp => isSingleTerm(exp) || isSingleNegation(exp));
        default:
          // Implication and other types always need transformation.
          return false;
      }
    }

    /// <summary>
    /// Conjunctive Normal Form check - is expression is (a) ∧ (b ∨ (h)) -> already CNF
    /// </summary>
    /// <param name="freeFormExpression">expression</param>
    private static bool IsExpressionInCNF(ExpressionBase freeFormExpression)
    {
      switch (freeFormExpression.ExpressionType)
      {
        case ExpressionType.Term:
          return true;
        case ExpressionType.NOT:
          return true;
        case ExpressionType.AND:
          // An AND of only terms and NOTs is in CNF.
          if (freeFormExpression.InnerExpressions.Count(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT) == freeFormExpression.InnerExpressions.Count)
          {
            // all terms
            return true;
          }

          // Otherwise every child must be in CNF.
          if (freeFormExpression.InnerExpressions.FirstOrDefault(innerExpression => !IsExpressionInCNF(innerExpression)) != null)
          {
            return false; // found a inner expression which is not distribution legal
          }

          return true;
        case ExpressionType.OR:
          if (freeFormExpression.InnerExpressions.Count(x => x.ExpressionType == ExpressionType.Term || x.ExpressionType == ExpressionType.NOT) == freeFormExpression.InnerExpressions.Count)
          {
            // all terms are falling under this case
            return true;
          }

          // An OR holding an AND is not CNF and still needs distribution.
          if (freeFormExpression.InnerExpressions.FirstOrDefault(x => x.ExpressionType == ExpressionType.AND) != null)
          {
            return false; // should not contain AND
          }

          return freeFormExpression.InnerExpressions.All(innerExpression => IsExpressionInCNF(innerExpression));
        default:
          // Cardinality and other types are treated as CNF and not distributed.
          return true;
      }
    }
  }
}
