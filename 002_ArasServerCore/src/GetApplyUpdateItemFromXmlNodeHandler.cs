/*
 * Builds an ApplyUpdateItem from a request Item node. Number, Name and Generation come from child
 * elements, and failIfAlreadyApplied comes from an attribute. An optional Update child is
 * converted through the action processor by a separate GetApplyUpdateItemUpdate action.
 */
using Aras.Mediator;
using System.Xml;

namespace Aras.Server.Core
{
    internal sealed class GetApplyUpdateItemFromXmlNodeHandler : IActionHandler<GetApplyUpdateItemFromXmlNode, ApplyUpdateItem>
    {
        private readonly IActionProcessor _actionProcessor;

        public GetApplyUpdateItemFromXmlNodeHandler(IActionProcessor actionProcessor)
        {
            _actionProcessor = actionProcessor;
        }

        public ApplyUpdateItem Invoke(GetApplyUpdateItemFromXmlNode action)
        {
            string applyUpdateItemNumber = BaseXml.GetNodeElement(action.XmlNode, "Number");
            string applyUpdateItemName = BaseXml.GetNodeElement(action.XmlNode, "Name");
            string applyUpdateItemGeneration = BaseXml.GetNodeElement(action.XmlNode, "Generation");
            // A missing failIfAlreadyApplied attribute defaults to 'false', so a repeated update
            // is skipped rather than reported as an error.
            string failIfAlreadyApplied = action.XmlNode.Attributes["failIfAlreadyApplied"] != null
                ? action.XmlNode.Attributes["failIfAlreadyApplied"].Value
                : "false";

            ApplyUpdateItemUpdate update = null;
            XmlNode updateNode = action.XmlNode.SelectSingleNode("Update");
            if (updateNode != null)
            {
                update = _actionProcessor.Process(new GetApplyUpdateItemUpdate(updateNode));
            }

            // Iteration is left null; ApplyUpdate sets it only on the numbered copies it makes for
            // each iteration.
            return new ApplyUpdateItem(
                applyUpdateItemName,
                applyUpdateItemNumber,
                applyUpdateItemGeneration,
                update,
                failIfAlreadyApplied,
                null);
        }
    }
}
