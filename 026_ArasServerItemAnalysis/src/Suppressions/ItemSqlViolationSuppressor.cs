/*
 * Builds a fixed rule list from every source a provider gives, then tests each violation against
 * it. CreateSuppressor is the only way to make one; it reads all sources at once, and IsSuppressed
 * later only compares strings with the loaded rules.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System;
using Aras.Server.Core.ItemAnalysis;

namespace Aras.Server.ItemAnalysis.Suppressions
{
    /// <summary>
    /// Lets known, accepted item analysis violations through. Each source holds rules as
    /// <c>&lt;Suppressions&gt;&lt;Suppression category="..." itemType="..." value="..."/&gt;&lt;/Suppressions&gt;</c>;
    /// a violation is suppressed when a rule has its category and, where the rule sets them, the
    /// item's type name and the incorrect value. A source that cannot be read is skipped and named in
    /// <see cref="Errors"/>.
    /// </summary>
    internal class ItemSqlViolationSuppressor
    {
        private readonly IReadOnlyList<Rule> _rules;

        private ItemSqlViolationSuppressor(IReadOnlyList<Rule> rules, IReadOnlyList<string> errors)
        {
            _rules = rules;
            Errors = errors;
        }

        public IReadOnlyList<string> Errors { get; }

        public static ItemSqlViolationSuppressor CreateSuppressor(SuppressionContentManagerProvider provider)
        {
            var rules = new List<Rule>();
            var errors = new List<string>();
            foreach (ISuppressionContentManager manager in provider.GetSuppressionManagers())
            {
                try
                {
                    // A null XmlResolver keeps LoadXml from fetching any external DTD or entity
                    // the text refers to.
                    var document = new XmlDocument { XmlResolver = null };
                    // LoadXml parses the whole text before any rule is read, so a malformed source
                    // adds no rules, only an error.
                    document.LoadXml(manager.GetContent());
                    foreach (XmlElement rule in document.SelectNodes("/Suppressions/Suppression"))
                    {
                        string category = rule.GetAttribute("category");
                        if (string.IsNullOrEmpty(category))
                        {
                            errors.Add(string.Format(CultureInfo.InvariantCulture, "{0}: a suppression without category is ignored.", manager.Name));
                            // Only this rule is skipped; the other rules of the same source still
                            // load.
                            continue;
                        }

                        // GetAttribute gives an empty string for a missing attribute, so a rule
                        // without itemType or value matches any type or value.
                        rules.Add(new Rule(category, rule.GetAttribute("itemType"), rule.GetAttribute("value")));
                    }
                }
                catch (Exception e) when (e is XmlException || e is System.IO.IOException || e is UnauthorizedAccessException)
                {
                    // Only read and parse failures are caught here; any other exception leaves
                    // CreateSuppressor.
                    errors.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", manager.Name, e.Message));
                }
            }

            return new ItemSqlViolationSuppressor(rules, errors);
        }

        public bool IsSuppressed(ItemModel model, Violation violation)
        {
            string itemType = model.Item.GetAttribute("type");
            // A violation with no location compares as an empty value, which only rules without a
            // value match.
            string value = violation.Location?.ToString() ?? string.Empty;
            // Category and item type ignore case, but value does not: a rule category="sql"
            // value="x" suppresses a violation of category "SQL" whose node text is "x", but not
            // one whose text is "X".
            return _rules.Any(rule => string.Equals(rule.Category, violation.Category, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(rule.ItemType) || string.Equals(rule.ItemType, itemType, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(rule.Value) || string.Equals(rule.Value, value, StringComparison.Ordinal)));
        }

        private sealed class Rule
        {
            public Rule(string category, string itemType, string value)
            {
                Category = category;
                ItemType = itemType;
                Value = value;
            }

            public string Category { get; }

            public string ItemType { get; }

            public string Value { get; }
        }
    }
}
