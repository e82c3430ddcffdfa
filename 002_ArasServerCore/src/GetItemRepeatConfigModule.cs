/*
 * Runs a repeat-config get for the requested item and returns its result documents in one SOAP
 * response. The implementation object is built from the request and produces the result documents.
 * Those same documents are passed to the item type's onAfterMethod server events, then copied
 * under the Result element of a new envelope that replaces responseDom's content.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class GetItemRepeatConfigModule : IGetItemRepeatConfigModule
    {
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IServerEvents _serverEvents;
        private readonly IDatabase _database;
        private readonly ICacheItemType _cacheItemType;

        public GetItemRepeatConfigModule(ICacheItemType cacheItemType,
            IDatabase database,
            IGetItem getItem,
            IErrorLookup errorLookup,
            IServerEvents serverEvents)
        {
            _cacheItemType = cacheItemType;
            _database = database;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _serverEvents = serverEvents;
        }

        public void GetItemRepeatConfig(XmlDocument itemDom, XmlDocument responseDom)
        {
            if (responseDom == null)
            {
                throw new ArgumentNullException(nameof(responseDom));
            }

            GetItemRepeatConfigImplementation getItemRepeatConfigImplementation;
            try
            {
                var implementation = new GetItemRepeatConfigImplementation(_cacheItemType, _database, _getItem, _errorLookup, itemDom);
                getItemRepeatConfigImplementation = implementation;
            }
            catch (ArgumentException)
            {
                return;
            }

            // ToList enumerates the results once, so the event handlers and the response share the
            // same document instances, including any changes the handlers make.
            var response = getItemRepeatConfigImplementation.GetItemRepeatConfig().ToList();

            var requestItem = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            var itemType = _cacheItemType.GetItemType(requestItem);
            var reqResultDoc = BaseXml.CreateNewXMLDocument();

            responseDom.RemoveAll();

            var xmlResults = new Dictionary<XmlDocument, object?>();
            foreach (var r in response)
            {
                xmlResults.Add(r, null);
            }

            _serverEvents.Execute(itemType, "onAfterMethod", EventSpecificData.Default, xmlResults, true);

            Soap.MakeBordersImplementation(reqResultDoc);

            var resultNode = responseDom.ImportNode(reqResultDoc.DocumentElement, true);
            var resultResponseNode = resultNode.SelectSingleNode("*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

            foreach (var r in response)
            {
                // A faulted result throws before resultNode is attached, leaving responseDom empty
                // after the earlier RemoveAll.
                if (Soap.HasAnyFault(r))
                {
                    throw new InnovatorServerException(r);
                }

                resultResponseNode.AppendChild(responseDom.ImportNode(r.DocumentElement, true));
            }

            responseDom.AppendChild(resultNode);
        }
    }
}
