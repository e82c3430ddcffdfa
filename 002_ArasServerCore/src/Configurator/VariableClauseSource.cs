/*
 * Produces clauses forcing a variable to equal exactly one of its enum's named constants. It
 * builds an ExactlyOne expression of Equal terms, one per constant, and hands it to the base
 * clause source.
 */
using System.Linq;

namespace Aras.Server.Core.Configurator
{
  internal class VariableClauseSource : ExpressionClauseSource
  {
    public Variable Variable { get; }

    public VariableClauseSource(Variable variable, bool supportExtendedTermForms) :
      base(GetVariableExpressions(variable), supportExtendedTermForms)
    {
      Variable = variable;
    }

    private static ExpressionBase GetVariableExpressions(Variable variable)
    {
      // A null variable, a missing enum or an empty constant list gives a null expression, so no
      // clauses are produced.
      if (variable?.Enum == null || !variable.Enum.NamedConstantList.Any())
      {
        return null;
      }

      ExpressionLogical result = new ExpressionLogical(ExpressionType.ExactlyOne);

      TermOperandVariable leftOperand = new TermOperandVariable(variable.Id);

      foreach(var namedConstant in variable.Enum.NamedConstantList)
      {
        TermOperandNamedConstant rightOperand = new TermOperandNamedConstant(namedConstant.Id);

        // Terms come from a shared flyweight factory, and the same left operand is used for every
        // constant.
        ExpressionTerm term = ExpressionTermFlyweightFactory.Instance.GetExpressionTerm(TermOperator.Equal, leftOperand, rightOperand);

        result.InnerExpressions.Add(term);
      }

      return result;
    }
  }
}
