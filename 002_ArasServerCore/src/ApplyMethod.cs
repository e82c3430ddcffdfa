/*
 * Runs a named Item method for a request in two forms. Apply wraps the method in the item type's
 * server events: it fires onBeforeMethod with the request, then runs the method, and finally fires
 * onAfterMethod with the response. The method step is either any event handlers registered for the
 * action, or the method itself through IMethodEvaluator, optionally run on the result of a get.
 * ApplyMethodInternal fires no events, rejects empty and reserved action names, and turns a failed
 * method into an InnovatorServerException.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal class ApplyMethod : IApplyMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly IServerEvents _serverEvents;

        public ApplyMethod(
            ICacheItemType cacheItemType,
            IGetItem getItem,
            IErrorLookup errorLookup,
            IMethodEvaluator methodEvaluator,
            IServerEvents serverEvents)
        {
            _cacheItemType = cacheItemType;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _methodEvaluator = methodEvaluator;
            _serverEvents = serverEvents;
        }

        /// <summary>
        /// Parses and applies an Item method (method tags within an item block must be type="Action")
        /// </summary>
        /// <param name="inDom">The input DOM</param>
        /// <param name="outDom">The output DOM</param>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            {
                var withBlock = Soap.GetNotNullRequestItem(inDom, _errorLookup);
                string actionName = withBlock.GetAttribute("action");
                // The item type found for the request Item drives every server event call below,
                // including the handler lookup by its Id.
                ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(withBlock);

                // Event details map a document to extra data; before the method, only the request
                // document is passed, with no extra data.
                var details = new Dictionary<XmlDocument, object>();
                details.Add(inDom, null);
                _serverEvents.Execute(itemTypeInfo, "onBeforeMethod", EventSpecificData.None, details, true);

                var resultDom = BaseXml.CreateNewXMLDocument();
                // When at least one handler is cached for this item type and action name, the
                // handlers take the place of the method, and the method named by the action is not
                // run.
                bool serverEventsHasHandler = _serverEvents.GetServerEventsHandlerMethodsFromCache(itemTypeInfo.Id, actionName).Count > 0;
                if (serverEventsHasHandler)
                {
                    _serverEvents.Execute(itemTypeInfo, actionName, EventSpecificData.None, details, true);
                    outDom.LoadXml("<empty />");
                }
                else
                {
                    // outDom is reset to a single empty element before the method runs, discarding
                    // anything the caller left in it.
                    outDom.LoadXml("<empty />");
                    // When preMethodAction is exactly 'doGet', the item is fetched first, and the
                    // method receives the fetched result instead of the raw request.
                    if (string.Equals(withBlock.GetAttribute("preMethodAction"), "doGet", StringComparison.Ordinal))
                    {
                        _getItem.GetItem(inDom, resultDom);

                        if (Soap.HasAnyFault(resultDom))
                        {
                            BaseXml.CopyXmlDocument(outDom, resultDom);
                            // A fault whose code is zero is raised to a general server fault, so
                            // the copied response still reads as a failure to the caller.
                            if (Soap.HasZeroFault(outDom) == true)
                                Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                            return;
                        }

                        // A false return ends Apply before onAfterMethod, so after-events fire
                        // only when the method succeeds or the handlers ran.
                        if (_methodEvaluator.ExecuteMethodByName(_errorLookup, resultDom, outDom, actionName) == false)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (_methodEvaluator.ExecuteMethodByName(_errorLookup, inDom, outDom, actionName) == false)
                        {
                            return;
                        }
                    }
                }

                // A fresh details map carries the response, so onAfterMethod handlers see the
                // method output rather than the request.
                details = new Dictionary<XmlDocument, object>();
                details.Add(outDom, null);
                _serverEvents.Execute(itemTypeInfo, "onAfterMethod", EventSpecificData.None, details, true);

                return;
            }
        }

        /// <summary>
        /// Parses and applies an Item method (method tags within an item block must be type="ServerMethod" instead of type="Action")
        /// </summary>
        /// <param name="inDom">The input DOM</param>
        /// <param name="outDom">The output DOM</param>
        public void ApplyMethodInternal(XmlDocument inDom, XmlDocument outDom)
        {
            var withBlock = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string actionName = withBlock.GetAttribute("action");
            // An action attribute that is absent or empty yields an empty string, and it is
            // reported as a fault instead of running anything.
            if (string.IsNullOrEmpty(actionName))
            {
                Soap.SetErrorMessage(
                    outDom,
                    FaultCodes.Aras_GeneralServerFault,
                    _errorLookup.Lookup("ApplyMethod_actionNotFound"),
                    "GetAttribute of action returned an empty string");
                return;
            }

            // kick out any system-reserved methods
            if (IsSystemReservedAction(actionName))
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("ApplyMethod_actionNameReserved"));
                return;
            }

            // Unlike Apply, a failed method is thrown as an exception built from the response,
            // instead of leaving the fault in outDom for the caller.
            if (_methodEvaluator.ExecuteMethodByName(_errorLookup, inDom, outDom, actionName) == false)
            {
                throw new InnovatorServerException(outDom);
            }

            return;
        }

        /// <summary>
        /// Reports true for nine action names: add, update, version, delete, get, create, purge,
        /// edit and merge. The comparison is ordinal, so 'Add' or 'GET' is not reserved and passes
        /// through ApplyMethodInternal.
        /// </summary>
        private static bool IsSystemReservedAction(string action)
        {
            bool result = false;
            if (string.Equals(action, "add", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "update", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "version", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "delete", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "get", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "create", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "purge", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "edit", StringComparison.Ordinal))
            {
                result = true;
            }
            else if (string.Equals(action, "merge", StringComparison.Ordinal))
            {
                result = true;
            }

            return result;
        }
    }
}
