using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Finds the terms of an expression that the scope does not define: a term whose variable is not
	/// a scope variable, or whose named constant is not in that variable's enum. Such a term can never
	/// hold, so its clause source forbids it.
	/// </summary>
	internal class MissingTermsHunter
	{
		private readonly Scope _scope;
		private readonly SatBooleanVariableContext _booleanVariableContext;
		private readonly bool _supportExtendedTermForms;

		internal MissingTermsHunter(Scope scope, SatBooleanVariableContext booleanVariableContext, bool supportExtendedTermForms)
		{
			_scope = scope;
			_booleanVariableContext = booleanVariableContext;
			_supportExtendedTermForms = supportExtendedTermForms;
		}

		/// <summary>
		/// Boolean ids of every "variable = named constant" term of the scope. Read on each access, so
		/// the ids follow the variable context after a state snapshot is restored.
		/// </summary>
		internal IEnumerable<string> ScopeNamedConstantsBooleanIds
		{
			get
			{
				return _scope.VariableList
					.Where(variable => variable.Enum != null)
					.SelectMany(variable => variable.Enum.NamedConstantList.Select(namedConstant =>
						ExpressionTermFlyweightFactory.Instance.GetExpressionTerm(TermOperator.Equal,
							new TermOperandVariable(variable.Id), new TermOperandNamedConstant(namedConstant.Id))))
					.Select(_booleanVariableContext.ConvertToBoolean)
					.ToList();
			}
		}

		internal IEnumerable<ExpressionTerm> GetMissingTerms(ExpressionBase expression)
		{
			IEnumerable<ExpressionTerm> terms = expression is ExpressionTerm term
				? new[] { term }
				: (expression as ExpressionLogical)?.InnerTerms ?? Enumerable.Empty<ExpressionTerm>();

			return terms.Where(IsMissing);
		}

		internal IEnumerable<MissingTermClauseSource> GetMissingTermsClauseSources(ExpressionBase expression)
		{
			return GetMissingTerms(expression).Select(term => new MissingTermClauseSource(term, _supportExtendedTermForms)).ToList();
		}

		private bool IsMissing(ExpressionTerm term)
		{
			string variableId = term.OperandLeft.GetId();
			Variable variable = _scope.VariableList.FirstOrDefault(scopeVariable => scopeVariable.Id == variableId);
			if (variable == null)
			{
				return true;
			}

			return term.OperandRight.OperandType == TermOperandType.NamedConstant
				&& variable.Enum?.FindNamedConstantById(term.OperandRight.GetId()) == null;
		}
	}
}
