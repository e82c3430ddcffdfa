/*
 * Builds a GetCommandBarItems Method call for configurable UI requests. The id query value is
 * itself a nested query string. Its item_id, item_type_id, location_name and item_classification
 * entries become AML elements.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;
    using System.Web;
    using Aras.Server.Core.Abstractions.Internal;

    internal class ConfigurableUiRequestController : ItemTypeRequestController
    {
        internal ConfigurableUiRequestController(ICallContextInternal callContext, bool ifGetItem)
            : base(callContext, ifGetItem, "applyaml")
        {
            Type = "ConfigurableUI";
        }

        /// <summary>
        /// Keys absent from the nested query, and blank or whitespace-only values, add nothing;
        /// present values are XML-escaped.
        /// </summary>
        private static void AddCondition(StringBuilder aml, NameValueCollection parameters, string name)
        {
            string value = parameters[name];
            if (!string.IsNullOrWhiteSpace(value))
            {
                aml.AppendFormat(CultureInfo.InvariantCulture, "<{0}>{1}</{0}>", name, System.Security.SecurityElement.Escape(value));
            }
        }

        protected override string BuildRequestDom()
        {
            string query = CCO.ContextII.Request.Query["id"];
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("id");
            }

            // Example: an id value of item_id=X&location_name=TB yields
            // <item_id>X</item_id><location_name>TB</location_name>. Other keys are ignored, and
            // elements follow the fixed order below, not the order in the query.
            NameValueCollection parameters = HttpUtility.ParseQueryString(query);
            StringBuilder aml = new StringBuilder("<AML><Item type='Method' action='GetCommandBarItems'>");

            AddCondition(aml, parameters, "item_id");
            AddCondition(aml, parameters, "item_type_id");
            AddCondition(aml, parameters, "location_name");
            AddCondition(aml, parameters, "item_classification");

            aml.AppendLine("</Item></AML>");

            return aml.ToString();
        }
    }
}
