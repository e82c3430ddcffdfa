/*
 * Read-only view over a Scope, whose constructor throws if the scope is null. The id and name are
 * read straight through. The rule and variable lists are wrapped in ReadOnlyCollection on first
 * access and then cached. The wrappers show later changes to the Scope's lists, but not a
 * replacement of those list objects.
 */
using System;
using System.Collections.ObjectModel;

namespace Aras.Server.Core.Configurator
{
    public class ReadOnlyScope
    {
        private ReadOnlyCollection<Rule> _rules;
        private ReadOnlyCollection<Variable> _variables;

        internal Scope Scope { get; }

        public ReadOnlyScope(Scope scope)
        {
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public string Id
        {
            get
            {
                return this.Scope.Id;
            }
        }

        public string Name 
        { 
            get
            {
                return this.Scope.Name;
            }
        }

        public ReadOnlyCollection<Rule> RuleList
        {
            get
            {
                return _rules ?? (_rules = new ReadOnlyCollection<Rule>(this.Scope.RuleList));
            }
        }

        public ReadOnlyCollection<Variable> VariableList
        {
            get
            {
                return _variables ?? (_variables = new ReadOnlyCollection<Variable>(this.Scope.VariableList));
            }
        }
    }
}
