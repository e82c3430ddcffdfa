using System.Linq;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Encodes a scope as clause sources: each variable takes exactly one of its named constants,
	/// each rule holds, and a rule term that the scope does not define never holds.
	/// </summary>
	internal class ScopeToClauseSourcesConverter
	{
		private readonly Scope _scope;
		private readonly MissingTermsHunter _missingTermsHunter;
		private readonly bool _supportExtendedTermForms;

		internal ScopeToClauseSourcesConverter(Scope scope, SatBooleanVariableContext booleanVariableContext, bool supportExtendedTermForms)
		{
			_scope = scope;
			_supportExtendedTermForms = supportExtendedTermForms;
			_missingTermsHunter = new MissingTermsHunter(scope, booleanVariableContext, supportExtendedTermForms);
		}

		internal ClausesEncoded GetClauseSources()
		{
			var clauseSources = new ClausesEncoded();
			clauseSources.AddRange(_scope.VariableList.Select(variable => new VariableClauseSource(variable, _supportExtendedTermForms)));
			foreach (Rule rule in _scope.RuleList)
			{
				clauseSources.Add(new ScopeRuleClauseSource(rule, _supportExtendedTermForms));
				clauseSources.AddRange(_missingTermsHunter.GetMissingTermsClauseSources(rule.Definition));
			}

			return clauseSources;
		}
	}
}
