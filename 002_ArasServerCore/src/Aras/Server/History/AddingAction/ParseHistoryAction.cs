/*
 * Turns a history item element into an action name and a one-entry parameter dictionary. FormView
 * and FormPrint store the item's form_name, FileDownload stores its filename, and any other action
 * throws.
 */
using System.Collections.Generic;

using Aras.Mediator;
using Aras.Server.Core;
using System.Xml;
using System;

namespace Aras.Server.History.AddingAction
{
    /// <summary>
    /// The request holds the item's XML element; the handler answers with the action name and its
    /// detail dictionary.
    /// </summary>
    internal sealed record ParseHistoryAction(XmlElement Item)
        : IAction<(string, Dictionary<string, string>)>;

    internal sealed class ParseHistoryActionHandler : IActionHandler<ParseHistoryAction, (string Action, Dictionary<string,string> HistoryDetail)>
    {
        public (string Action, Dictionary<string,string> HistoryDetail) Invoke(ParseHistoryAction action)
        {
            var item = action.Item;

            // The action element is required; when no non-empty value is read, a
            // MissingCriteriaException is thrown that names the "action" property.
            if (!item.TryGetNotEmptyElementValue("action", out var actionName))
            {
                throw new MissingCriteriaException("Missed required property", new FailedItemDetails(string.Empty, CriteriaType.Name, "action"));
            }

            // The match ignores case, but the returned action name keeps the casing found in the
            // item.
            if (actionName.Equals("FormView", StringComparison.OrdinalIgnoreCase) 
                || actionName.Equals("FormPrint", StringComparison.OrdinalIgnoreCase))
            {
                var dictionary = PrepareDictionaryWithSingleParameter(item, "form_name");
                return (actionName, dictionary);
            }

            if (actionName.Equals("FileDownload", StringComparison.OrdinalIgnoreCase))
            {
                var dictionary = PrepareDictionaryWithSingleParameter(item, "filename");
                return (actionName, dictionary);
            }

            // Names that pass the required check but have no mapping above end up here.
            throw new NotSupportedException($"Input action='{actionName}' is not supported.");
        }

        /// <summary>
        /// Builds a dictionary of capacity one, keyed by the parameter name, with the value read
        /// from the element of that name.
        /// </summary>
        private static Dictionary<string, string> PrepareDictionaryWithSingleParameter(XmlElement item, string paramName)
        {
            var paramValue = item.GetNodeElement(paramName);
            return new Dictionary<string, string>(1)
            {
                { paramName, paramValue }
            };
        }
    }
}
