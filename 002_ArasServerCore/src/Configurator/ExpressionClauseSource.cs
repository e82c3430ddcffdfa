/*
 * Checks each CNF literal when extended term forms are off: a term passes only if its operator is
 * Equal and its right operand is a named constant, and any other term throws
 * NotSupportedException; with extended forms on, literals pass unchanged.
 */
using System;

namespace Aras.Server.Core.Configurator
{
  internal class ExpressionClauseSource : ClauseSource
  {
    protected readonly bool SupportExtendedTermForms;

    public ExpressionClauseSource(ExpressionBase expression, bool supportExtendedTermForms) : base(expression)
    {
      SupportExtendedTermForms = supportExtendedTermForms;
    }

    protected override ClauseLiteral PreprocessSingleClause(ClauseLiteral clause)
    {
      if (!SupportExtendedTermForms)
      {
        // The operand is checked before the operator, so a term that fails both checks reports the
        // operand error.
        if (clause.Literal.OperandRight.OperandType != TermOperandType.NamedConstant)
        {
          throw new NotSupportedException("The right operand of the Expression cannot be differ from the 'Named Constant' type");
        }

        if (clause.Literal.Operator != TermOperator.Equal)
        {
          throw new NotSupportedException("Term operator cannot be differ from the 'EQ' one");
        }
      }

      return clause;
    }
  }
}
