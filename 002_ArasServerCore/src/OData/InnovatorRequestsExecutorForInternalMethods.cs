using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Runs the AML of an OData request inside the server, for the internal method that converts
    /// OData requests; the HTTP method needs no translation there.
    /// </summary>
    internal class InnovatorRequestsExecutorForInternalMethods : IInnovatorRequestsExecutor
    {
        private readonly IApplyItem _applyItem;
        private readonly IGetItem _getItem;

        internal InnovatorRequestsExecutorForInternalMethods(IApplyItem applyItem, IGetItem getItem)
        {
            _applyItem = applyItem;
            _getItem = getItem;
        }

        public XmlDocument ApplyAML(XmlDocument aml, HttpRequestMethod httpMethod)
        {
            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            _applyItem.ApplyItem(aml, responseDom);
            return responseDom;
        }

        /// <summary>
        /// The item is looked up without permission checks, so an item the user may not see still
        /// counts as existing; a lookup that answers with any fault, "no items found" included,
        /// counts as missing.
        /// </summary>
        public bool IsItemExists(string itemTypeName, string id)
        {
            XmlDocument responseDom = BaseXml.CreateNewXMLDocument();
            _getItem.GetSingleItem(itemTypeName, id, "id", responseDom);
            return !Soap.HasFault(responseDom, false);
        }
    }
}
