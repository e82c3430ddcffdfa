using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// In case when read only logic for scope data, which we use in rules, is required 
    /// then use this class instead of <see cref="Scope"/>class
    /// </summary>
    public class ReadOnlyScope
    {
        /// <summary>
        /// Returns wrapped <see cref="Scope"/> instance
        /// </summary>
        internal Scope Scope { get; }

        /// <summary>
        /// Creates new instance by wrapping the scope
        /// </summary>
        /// <param name="scope">The scope to wrap</param>
        public ReadOnlyScope(Scope scope)
        {
            Scope = scope ?? throw new ArgumentNullException("scope");
        }

        /// <summary>
        /// Id property of scope
        /// </summary>
        public string Id
        {
            get { return Scope.Id; }
        }
        /// <summary>
        /// Name property of scope
        /// </summary>
        public string Name
        {
            get { return Scope.Name; }
        }

        private ReadOnlyCollection<Rule> _rules;
        /// <summary>
        /// List of all implemented rules of scope
        /// </summary>
        public ReadOnlyCollection<Rule> RuleList
        {
            // Both collections are created on first access and wrap the scope's live lists, so
            // later changes to the scope show through them.
            get { return _rules ?? (_rules = new ReadOnlyCollection<Rule>(Scope.RuleList)); }
        }

        private ReadOnlyCollection<Variable> _variables;
        /// <summary>
        /// List of all defined variables of scope
        /// </summary>
        public ReadOnlyCollection<Variable> VariableList
        {
            get { return _variables ?? (_variables = new ReadOnlyCollection<Variable>(Scope.VariableList)); }
        }
    }
}
