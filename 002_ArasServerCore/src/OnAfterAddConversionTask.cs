/*
 * Runs after a conversion task is added. It loads the ConversionRule whose id is in the request's
 * rule_id, puts the full rule item inside rule_id, and fires the rule's OnAfterConversionAdded
 * event handlers with the request item as the target. A fault from the rule lookup is copied to
 * outDom and ends the call. An error result from a handler makes the method throw an
 * InnovatorServerException built from that result's dom. The eventData argument is ignored.
 */
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.ConversionFramework.Models;
using Aras.ConversionFramework.Models.DAL;

namespace Aras.Server.Core
{
    internal class OnAfterAddConversionTask : IInternalMethod
    {
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IServerConnection _serverConnection;

        public OnAfterAddConversionTask(IGetItem getItem, IErrorLookup errorLookup, IServerConnection serverConnection)
        {
            _getItem = getItem;
            _errorLookup = errorLookup;
            _serverConnection = serverConnection;
        }
        #region Main
        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string conversionRuleId = requestItem.GetNodeElement("rule_id");

            // find ConversionRule
            XmlDocument qryDom = BaseXml.CreateNewXMLDocument();
            XmlDocument conversionRuleDom = BaseXml.CreateNewXMLDocument();
            // The id is escaped so that quotes or angle brackets in it cannot break out of the id
            // attribute of the query AML.
            XmlHelper.LoadXml(qryDom, @"<Item type='ConversionRule' action='get' levels='1' id='" + SecurityElement.Escape(conversionRuleId) + @"' />");
            _getItem.GetItem(qryDom, conversionRuleDom);
            if (Soap.HasAnyFault(conversionRuleDom))
            {
                BaseXml.CopyXmlDocument(outDom, conversionRuleDom);
                return;
            }

            XmlElement conversionRuleItem = Soap.GetNotNullRequestItem(conversionRuleDom, _errorLookup);

            // replace rule_id with conversion rule item to make rule object available for conversion adding
            XmlNode ruleIdNode = requestItem.SelectSingleNode("rule_id");
            ruleIdNode.RemoveAll(); // remove anything inside just in case
            // The rule item is imported into inDom under the emptied rule_id, so the request now
            // carries the whole rule. This must happen before targetItem is loaded from
            // requestItem.OuterXml below; otherwise the handlers would see only the id.
            BaseXml.ImportNode(conversionRuleItem, inDom, ruleIdNode);

            Item conversionRule = new Item(_serverConnection, "ConversionRule") { dom = conversionRuleDom, node = conversionRuleItem };
            var context = new ConversionRule() { Item = conversionRule};

            var targetItem = new Item(_serverConnection, string.Empty);
            targetItem.loadAML(requestItem.OuterXml);

            XmlDocument faultDom = null;
            // The callback turns an error result into false and keeps that result's dom. When
            // ExecuteEventHandlers reports false, the kept dom becomes the thrown fault.
            if (!context.ExecuteEventHandlers(ConversionRuleEventType.OnAfterConversionAdded, targetItem, (result) =>
            {
                if (result.isError())
                {
                    faultDom = result.dom;
                    return false;
                }
                return true;
            }))
                throw new InnovatorServerException(faultDom);
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }
        #endregion
    }
}
