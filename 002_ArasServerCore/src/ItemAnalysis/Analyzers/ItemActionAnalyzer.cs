/*
 * Reports an ItemAction violation, located at the action attribute, when the analysed item's
 * action is not in the allowed set.
 */
using Aras.Server.ItemAnalysis;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core.ItemAnalysis.Analyzers
{
    /// <summary>
    /// An item may carry only one of the allowed actions; an item without an action attribute has
    /// the empty action.
    /// </summary>
    internal class ItemActionAnalyzer : IItemAnalyzer
    {
        private const string ActionAttributeName = @"action";

        private readonly IReadOnlyCollection<string> _allowedActions;

        public ItemActionAnalyzer(IReadOnlyCollection<string> allowedActions)
        {
            _allowedActions = allowedActions;
        }

        public void Analyze(ItemAnalysisContext itemAnalysisContext)
        {
            XmlElement item = itemAnalysisContext.Model.Item;
            string action = item.GetAttribute(ActionAttributeName);
            // GetAttribute returns an empty string for a missing attribute, so such an item passes
            // only when the set contains the empty string.
            if (!_allowedActions.Contains(action))
            {
                // When the attribute is missing, GetAttributeNode returns null.
                itemAnalysisContext.ReportViolation(new Violation("ItemAction",
                    string.Format(CultureInfo.InvariantCulture, "Action \"{0}\" is not allowed here.", action),
                    new ViolationLocation(item.GetAttributeNode(ActionAttributeName))));
            }
        }
    }
}
