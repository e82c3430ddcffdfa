/*
 * Runs each Item of an AML request through the item applier, one at a time, and gathers their
 * result Items into one response. Apply finds the AML element and copies each child into a scratch
 * document. It hands that document to IApplyItem and imports the returned top-level Items under
 * the Result element that Soap.MakeBordersImplementation builds in the response. The first
 * non-Item child, or the first faulted item result, ends processing, so later children are never
 * run.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;
using IApplyItem = Aras.Server.Core.Abstractions.Internal.IApplyItem;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
    internal class ApplyAml : IApplyAml
    {

        private readonly IApplyItem _applyItem;

        private readonly IErrorLookup _errorLookup;

        public ApplyAml(IApplyItem applyItem, IErrorLookup errorLookup)
        {
            _applyItem = applyItem;
            _errorLookup = errorLookup;
        }

        /// <summary>
        /// Processes the aml containing the item action and executes the methods associated with the matching item action
        /// </summary>
        /// <param name="amlDom">The Message to process</param>
        /// <param name="passedResponseDom">Response document used to compile the results after execution</param>
        public void Apply(XmlDocument amlDom, XmlDocument passedResponseDom)
        {
            if (amlDom == null)
                throw new System.ArgumentNullException(nameof(amlDom));
            if (passedResponseDom == null)
                throw new System.ArgumentNullException(nameof(passedResponseDom));

            XmlDocument outDom = passedResponseDom;

            // The XPath '//AML' takes the first AML element anywhere in the document, so it need
            // not be the root; when none exists, the error goes into the response and nothing
            // runs.
            XmlNode node = amlDom.SelectSingleNode("//AML");
            if (node == null)
            {
                var msg = _errorLookup.Lookup("ApplyAML_AMLTagMissing");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
                return;
            }

            // Both scratch documents are created once and reused for every child, so parseDom is
            // cleared before each import to hold exactly one Item.
            XmlDocument parseDom = BaseXml.CreateNewXMLDocument();
            XmlDocument applyItemDom = BaseXml.CreateNewXMLDocument();

            // Result is the element that every returned Item is appended to; outDom is the
            // caller's own document, so the caller sees the results in place.
            XmlElement result = Soap.MakeBordersImplementation(outDom);

            foreach (XmlElement itemTag in node.SelectNodes("./*"))
            {
                parseDom.RemoveAll();
                parseDom.AppendChild(parseDom.ImportNode(itemTag, true));
                // The tag name check is ordinal and case-sensitive, so an 'item' element counts as
                // malformed.
                if ("Item".Equals(itemTag.LocalName, System.StringComparison.Ordinal))
                    _applyItem.ApplyItem(parseDom, applyItemDom);
                else
                {
                    var msg = _errorLookup.Lookup("ApplyAML_MalformedXML");
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
                    return;
                }

                // On a fault the item result is copied into the response and the loop stops, so
                // later children are not applied.
                if (Soap.HasAnyFault(applyItemDom))
                {
                    BaseXml.CopyXmlDocument(outDom, applyItemDom);
                    return;
                }

                //Response elements could be wrapped inside SOAP tags (from update or add db calls)
                // or could be directly under Result from access-control calls via their implementation of ExecuteServerMethod
                var itemList = applyItemDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");
                if (itemList.Count == 0)
                {
                    // The fallback takes only Items with no Item ancestor, so Items nested inside
                    // a returned Item are not appended a second time as separate results.
                    itemList = applyItemDom.SelectNodes("//Item[not(ancestor::node()[local-name()='Item'])]");
                }
                foreach (XmlElement item in itemList)
                    result.AppendChild(outDom.ImportNode(item, true));
            }
        }
    }
}
