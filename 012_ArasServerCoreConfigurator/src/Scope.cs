/*
 * Holds a configurator scope: an id and name, a thread-safe string-keyed bag of arbitrary objects,
 * and observable lists of variables and rules. The bag is reached only through the explicitly
 * implemented IKeyedItemCollection. The two lists are created in the constructor with change
 * handlers that reject null variables, null rules and rules lacking a Definition whenever items
 * are added or replaced.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Aras.Server.Core.Configurator
{
    public class Scope : IKeyedItemCollection<string, object>
    {
        /// <summary>
        /// Keys compare ordinally and case-sensitively with the default string comparer, so "Color"
        /// and "color" are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _keyedItemCollection;

        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The list reference is fixed but its contents are mutable; validation comes from the
        /// CollectionChanged handler wired in the constructor.
        /// </summary>
        public IList<Variable> VariableList { get; }
        public IList<Rule> RuleList { get; }

        int IKeyedItemCollection<string, object>.Count => _keyedItemCollection.Count;
        IEnumerable<string> IKeyedItemCollection<string, object>.Keys => _keyedItemCollection.Keys;

        object IKeyedItemCollection<string, object>.this[string name]
        {
            get
            {
                // A missing key leaves item at its default, so the getter returns null instead of
                // throwing.
                _keyedItemCollection.TryGetValue(name, out var item);
                return item;
            }
            set
            {
                // Adds a new key or overwrites an existing one with the same value.
                _keyedItemCollection.AddOrUpdate(name, key => value, (key, item) => value);
            }
        }

        public Scope()
        {
            _keyedItemCollection = new ConcurrentDictionary<string, object>();

            var variableList = new ObservableCollection<Variable>();
            variableList.CollectionChanged += VariablesCollectionChanged;
            VariableList = variableList;

            var ruleList = new ObservableCollection<Rule>();
            ruleList.CollectionChanged += RulesCollectionChanged;
            RuleList = ruleList;
        }

        private static void VariablesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Replace carry new items; Remove, Move and Reset are not checked.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (Variable v in e.NewItems)
                {
                    if (v == null)
                        throw new ArgumentException($"Null variable can not be added to the {nameof(VariableList)} collection.");
                }
            }
        }

        private static void RulesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (Rule r in e.NewItems.Cast<Rule>())
                {
                    if (r == null)
                        throw new ArgumentException($"Null rule can not be added to the {nameof(RuleList)} collection.");
                    if (r.Definition == null)
                        throw new ArgumentException($"Rule with null definition can not be added to the {nameof(RuleList)} collection.");
                }
            }
        }

        void IKeyedItemCollection<string, object>.Clear()
        {
            _keyedItemCollection.Clear();
        }

        bool IKeyedItemCollection<string, object>.Remove(string name)
        {
            // Returns false when the name is absent; the removed value is discarded.
            return _keyedItemCollection.TryRemove(name, out var temp);
        }

    }
}
