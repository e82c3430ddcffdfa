/*
 * Runs a server event's method in one of two ways, chosen by the event's version. Version 1 runs
 * the method once per event data entry: it first expands items that carry only a type and an id by
 * fetching them, then makes the item the document root, except for copy events. Version 2 runs the
 * method once, against an empty Item document, with the first entry's data. Any other version runs
 * nothing. After each run, a fault in the shared response document is raised as an
 * InnovatorServerException, which ends the run.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaDataInfo;
using Aras.Server.Security;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.ServerEvent
{
    internal class VersionExecuteStrategy : IServerEventExecuteStrategy
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly ISecurityPermissions _secPermissions;

        internal VersionExecuteStrategy(
            IErrorLookup errorLookup,
            IGetItem getItem,
            IMethodEvaluator methodEvaluator,
            ISecurityPermissions secPermissions)
        {
            this._errorLookup = errorLookup;
            this._getItem = getItem;
            this._methodEvaluator = methodEvaluator;
            this._secPermissions = secPermissions;
        }

        public void ExecuteServerEvent(XmlDocument responseDom, ItemTypeInfo itemTypeInfo,
            EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, ServerEventInfo serverEventInfo)
        {
            if (serverEventInfo.ServerEventVersion == ServerEventVersion.Version1)
            {
                ExecuteVersion1(responseDom, itemTypeInfo, serverEventInfo, eventSpecificData, eventDataCollection);
            }
            else if (serverEventInfo.ServerEventVersion == ServerEventVersion.Version2)
            {
                ExecuteVersion2(responseDom, serverEventInfo, eventSpecificData, eventDataCollection);
            }
        }

        private void ExecuteVersion2(XmlDocument responseDom, ServerEventInfo serverEventInfo,
            EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection)
        {
            var itemXML = BaseXml.CreateNewXMLDocument();

            itemXML.LoadXml("<Item />");
            // Only the first entry's value is used, because the loop breaks after one pass; an
            // empty collection leaves eventData null, and the method still runs once.
            object eventData = null;
            foreach (var keyValuePair in eventDataCollection)
            {
                eventData = keyValuePair.Value;
                break;
            }

            // The method gets a fresh empty Item rather than any entry's XML, so it sees no item
            // data from the request.
            this._methodEvaluator.ExecuteMethodById(serverEventInfo.RelatedId, itemXML, responseDom, eventSpecificData,
                eventData, CheckPermissionsMode.NoCheck);

            if (Soap.HasAnyFault(responseDom))
            {
                throw new InnovatorServerException(responseDom);
            }
        }

        private void ExecuteVersion1(XmlDocument responseDom, ItemTypeInfo itemTypeInfo,
            ServerEventInfo serverEventInfo, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection)
        {
            var serverEventName = serverEventInfo.ServerEventName;
            foreach (KeyValuePair<XmlDocument, object> keyValuePair in eventDataCollection)
            {
                var eventDataXML = keyValuePair.Key;
                // For onAfterGet the entry's document goes to the method unchanged, with no fetch
                // and no re-rooting.
                if (serverEventInfo.ServerEventVersion == ServerEventVersion.Version1
                    && !string.Equals(serverEventName, "onAfterGet", StringComparison.Ordinal))
                {
                    var sourceItemXml = Soap.GetNotNullRequestItem(eventDataXML, this._errorLookup);

                    // A bare reference such as <Item type="X" id="..."/>, with no other attribute
                    // and no child element, is expanded by a get so the method sees the full item;
                    // an item with an action attribute or any property child is used as sent.
                    if (IsNodeContainsOnlyTypeAndId(sourceItemXml))
                    {
                        //Create get query
                        var itemXMLForGet = BaseXml.CreateNewXMLDocument();
                        var currentItemElement = sourceItemXml;

                        itemXMLForGet.LoadXml("<Item />");
                        itemXMLForGet.DocumentElement.SetAttribute("type", currentItemElement.GetAttribute("type"));
                        itemXMLForGet.DocumentElement.SetAttribute("id", currentItemElement.GetAttribute("id"));
                        // Only type and id are copied into the query, so the get asks for that one
                        // item.
                        itemXMLForGet.DocumentElement.SetAttribute("action", "get");

                        var fileAdminGroupIdentity = Identity.GetByName("File Administrators");

                        IDisposable fileAdminGroupGrant = null;

                        // For File items the File Administrators identity is granted only around
                        // the get, and the grant is disposed in finally, so it ends even if the
                        // get throws.
                        if (string.Equals(itemTypeInfo.Name, "File", StringComparison.Ordinal))
                        {
                            fileAdminGroupGrant = this._secPermissions.GrantIdentity(fileAdminGroupIdentity);
                        }

                        try
                        {
                            // The item is read back from eventDataXML as a response item right
                            // after this call, so the get's result lands in that document.
                            this._getItem.GetItem(itemXMLForGet, eventDataXML);
                        }
                        finally
                        {
                            if (fileAdminGroupGrant != null)
                            {
                                fileAdminGroupGrant.Dispose();
                            }
                        }

                        sourceItemXml = Soap.GetNotNullResponseItem(eventDataXML, this._errorLookup);
                    }

                    // The copy events keep their document as it is; for the others the item becomes the root.
                    if (!string.Equals(serverEventName, "onBeforeCopy", StringComparison.Ordinal)
                        && !string.Equals(serverEventName, "onAfterCopy", StringComparison.Ordinal))
                    {
                        // ReplaceChild swaps the document element for the item node, so the method
                        // sees the item itself as the root rather than the element that wrapped
                        // it.
                        eventDataXML.ReplaceChild(sourceItemXml, eventDataXML.DocumentElement);
                    }
                }

                var doc = eventDataXML;
                if (serverEventInfo.ServerEventVersion == ServerEventVersion.Version2)
                {
                    doc = BaseXml.CreateNewXMLDocument();
                    doc.LoadXml("<Item />");
                }

                this._methodEvaluator.ExecuteMethodById(serverEventInfo.RelatedId, doc, responseDom, eventSpecificData,
                    keyValuePair.Value, CheckPermissionsMode.NoCheck);

                if (Soap.HasAnyFault(responseDom))
                {
                    throw new InnovatorServerException(responseDom);
                }
            }
        }

        private static bool IsNodeContainsOnlyTypeAndId(XmlNode node)
        {
            // True only when the node has exactly two attributes, type and id, and no child
            // element; a null node yields false, because the null-conditional makes the whole
            // first test null.
            if (node?.Attributes["type"] != null && node.Attributes["id"] != null && node.Attributes.Count == 2
                && node.SelectSingleNode("*") == null)
            {
                return true;
            }

            return false;
        }
    }
}
