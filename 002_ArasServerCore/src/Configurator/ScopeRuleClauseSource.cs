/*
 * Clause source built from a rule's Definition expression, which also keeps the rule alongside its
 * clauses.
 */
namespace Aras.Server.Core.Configurator
{
  internal class ScopeRuleClauseSource : ExpressionClauseSource
  {
    public Rule Rule { get; }

    public ScopeRuleClauseSource(Rule rule, bool supportExtendedTermForms) :
      base(rule.Definition, supportExtendedTermForms)
    {
      Rule = rule;
    }
  }
}
