/*
 * Returns viewing data for a set of items sent as relationships of a single request item. Main
 * requires that a license be consumed, collects the Relationships/Item children of the request
 * item, and passes them to the SSVC manager. The manager's response then replaces the content of
 * outDom.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;

namespace Aras.Server.Core
{
    internal class GetFilesForViewing : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly ISSVCManager _ssvcManager;

        public GetFilesForViewing(
            IErrorLookup errorLookup,
            ISSVCManager ssvcManager)
        {
            _errorLookup = errorLookup;
            _ssvcManager = ssvcManager;
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            _ssvcManager.EnsureConsumeLicense();

            XmlNodeList wrappersNodeList = GetItemsToProcess(inDom);
            XmlDocument responseDocument = _ssvcManager.GetFilesForViewing(wrappersNodeList);

            outDom.RemoveAll();
            // outDom is emptied first, so only the manager's response remains in it.
            BaseXml.ImportNode(responseDocument.DocumentElement, outDom, outDom);
        }

        /// <summary>
        /// Explicit interface entry point; eventData is not used.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }

        private XmlNodeList GetItemsToProcess(XmlDocument document)
        {
            XmlElement wrappersItem;

            // When the root is not an Item (for example a SOAP envelope), the request item is
            // copied into a new document where it becomes the root element.
            if (!string.Equals(document.DocumentElement.Name, "Item", StringComparison.Ordinal))
            {
                XmlDocument documentWithFormattedRequestItem = BaseXml.CreateNewXMLDocument();
                BaseXml.ImportNode(Soap.GetNotNullRequestItem(document, _errorLookup), documentWithFormattedRequestItem, documentWithFormattedRequestItem);
                wrappersItem = Soap.GetNotNullRequestItem(documentWithFormattedRequestItem, _errorLookup);
            }
            else
            {
                wrappersItem = Soap.GetNotNullRequestItem(document, _errorLookup);
            }

            // The XPath is absolute, so it is evaluated from the owner document's root rather than
            // from wrappersItem; this is why the item must be the document root. An item with no
            // relationships yields an empty list.
            return wrappersItem.SelectNodes("/Item/Relationships/Item");
        }
    }
}
