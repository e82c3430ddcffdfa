/*
 * Looks up server event handlers that are cached per item type, adds in those of the item types
 * listed as morphae sources, and runs them through an execute strategy. The main Execute gathers
 * handlers with GetServerEventsToExecute and rejects duplicates for the single-handler event
 * names. It then passes each handler that is required, or allowed to run, to the strategy, which
 * defaults to a VersionExecuteStrategy. The OnXxx helpers build the map from documents to event
 * argument objects for one lifecycle event and then call Execute. GetInheritedServerEvents instead
 * writes the inherited Server Event items into a response document without running them.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaDataInfo;
using Aras.Server.Core.ServerEvent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Subsystem, which provides access to Server Events functionality: clean cache and aggregations, execute Server Events, get Server Events for ItemType.
    /// </summary>
    internal class ServerEvents : IServerEvents
    {
        /// <summary>
        /// Passed to Soap.GetNotNullRequestItem and to the default execute strategy.
        /// </summary>
        private readonly IErrorLookup _errorLookup;

        /// <summary>
        /// Loads items into documents: the Server Event items for GetInheritedServerEvents and the
        /// updated or versioned items given to Version1 handlers.
        /// </summary>
        private readonly IGetItem _getItem;

        private readonly ICacheItemType _cacheItemType;

        /// <summary>
        /// Holds the ServerEventsList of each item type by id; every handler lookup in this class
        /// reads from it.
        /// </summary>
        private readonly ICacheServerEvents _cacheServerEvents;
        /// <summary>
        /// The evaluator goes to both the default and the sync strategy; the permissions object
        /// goes only to the default one.
        /// </summary>
        private readonly IMethodEvaluator _methodEvaluator;
        private readonly ISecurityPermissions _secPermissions;

        public ServerEvents(IErrorLookup errorLookup, IGetItem getItem, ICacheItemType cacheItemType, ICacheServerEvents cacheServerEvents, IMethodEvaluator methodEvaluator, ISecurityPermissions secPermissions)
        {
            _errorLookup = errorLookup;
            _getItem = getItem;
            _cacheItemType = cacheItemType;
            _cacheServerEvents = cacheServerEvents;
            _methodEvaluator = methodEvaluator;
            _secPermissions = secPermissions;
        }

        /// <summary>
        /// Runs handlers of every version against a fresh response document that is then dropped,
        /// using the default strategy; whether any handler ran is not reported.
        /// </summary>
        public void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents)
        {
            Execute(BaseXml.CreateNewXMLDocument(), itemTypeInfo, eventName, eventSpecificData, eventDataCollection, doRunServerEvents, ServerEventVersion.All, null);
        }


        /// <summary>
        /// Same as above, but keeps only handlers of the given ServerEventVersion.
        /// </summary>
        public void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection,
            bool doRunServerEvents, ServerEventVersion serverEventVersionToExecute)
        {
            Execute(BaseXml.CreateNewXMLDocument(), itemTypeInfo, eventName, eventSpecificData, eventDataCollection, doRunServerEvents, serverEventVersionToExecute, null);
        }

        /// <summary>
        /// Returns false only when no handler is left after the version filter. It returns true
        /// even if every handler was skipped because none is required and doRunServerEvents is
        /// false. Handlers of morphae sources come before the item type's own, and the strategy
        /// receives them in that order.
        /// </summary>
        public bool Execute(XmlDocument responseDom, ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection,
            bool doRunServerEvents, ServerEventVersion fetchEventVersion, IServerEventExecuteStrategy executeStrategy = null)
        {
            var serverEvents = this.GetServerEventsToExecute(itemTypeInfo, eventName, fetchEventVersion);

            // not found, no events to execute
            if (serverEvents.Count == 0)
            {
                return false;
            }

            // check 'onXXX' server events: only 1 on each event is allowed
            if (serverEvents.Count > 1 && Array.IndexOf(ListOfOnXxxServerEvents, eventName) != -1)
            {
                // The count includes inherited handlers, so one inherited onUpdate plus one own
                // onUpdate also throws here; the event name must match exactly, with case.
                XmlDocument serverExceptionDoc = BaseXml.CreateNewXMLDocument();
                Soap.SetErrorMessage(serverExceptionDoc, FaultCodes.Aras_GeneralServerFault, "More than one " + eventName
                    + " event handlers are defined for ItemType with id " + itemTypeInfo.Id);
                throw new InnovatorServerException(serverExceptionDoc);
            }

            // A new default strategy is built for each call that passes none.
            if (executeStrategy == null)
            {
                executeStrategy = this.GetDefaultExecuteStrategy();
            }

            // iterate all the event handler methods defined for this event name and execute them
            foreach (var serverEvent in serverEvents)
            {
                // Required handlers run even when the caller has turned server events off.
                if (serverEvent.IsRequired || doRunServerEvents)
                {
                    executeStrategy.ExecuteServerEvent(responseDom, itemTypeInfo, eventSpecificData, eventDataCollection, serverEvent);
                }
            }

            return true;
        }

        /// <summary>
        /// Recurses depth first: for each morphae source id it resolves that item type and appends
        /// its result, then appends the item type's own handlers. The version filter applies at
        /// every level. For example, if source S has one Version1 handler and the type has one
        /// Version1 handler and one of another version, All yields [S's, own Version1, own other]
        /// and Version1 yields [S's, own Version1].
        /// </summary>
        internal IList<ServerEventInfo> GetServerEventsToExecute(ItemTypeInfo itemTypeInfo, string eventName, ServerEventVersion serverEventVersionToExecute)
        {
            var res = new List<ServerEventInfo>();
            var morphaeSourceIds = itemTypeInfo.MorphaeSourceIds;
            foreach (var id in morphaeSourceIds)
            {
                var popupItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, id);
                res.AddRange(GetServerEventsToExecute(popupItemTypeInfo, eventName, serverEventVersionToExecute));
            }
            // Own handlers in cache order, matched by exact event name.
            var serverEventsList = GetServerEventsHandlerMethodsFromCache(itemTypeInfo.Id, eventName);

            if (serverEventsList.Count > 0)
            {
                if (serverEventVersionToExecute == ServerEventVersion.All)
                {
                    res.AddRange(serverEventsList);
                }
                else
                {
                    res.AddRange(serverEventsList.Where(serverEventInfo => serverEventInfo.ServerEventVersion == serverEventVersionToExecute));
                }
            }

            return res;
        }

        /// <summary>
        /// Handlers always run here and receive inDom keyed to args over the copied items; they may
        /// change inDom, which is why the copy below follows Execute.
        /// </summary>
        public void OnAfterCopy(ItemTypeInfo itemTypeInfo, XmlDocument inDom, XmlDocument responseDom, CopiedItemsList copiedItemsList)
        {
            OnAfterCopyEventArgs onAfterCopyEventArgs = new OnAfterCopyEventArgs(copiedItemsList);
            Dictionary<XmlDocument, object> eventDataCollection = new Dictionary<XmlDocument, object>();
            eventDataCollection.Add(inDom, onAfterCopyEventArgs);
            Execute(itemTypeInfo, "onAfterCopy", EventSpecificData.OnAfterCopy, eventDataCollection, true);

            //Copy the 'inDom' to resultDom to get server event changes visible
            BaseXml.CopyXmlDocument(responseDom, inDom);
        }

        /// <summary>
        /// Fires onBeforeVersion once per versioned item, all on the same itemDom. The request item
        /// loses idlist and where, so the id set in each pass alone names the item. For entries
        /// with ids A then B, handlers run with id=A, then id=B, and itemDom is left with id=B.
        /// </summary>
        public void OnBeforeVersion(ItemTypeInfo itemTypeInfo, XmlDocument itemDom, IList<System.Collections.Specialized.ListDictionary> versionedItemsWithProperties)
        {
            var notNullRequestItem = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
            notNullRequestItem.RemoveAttribute("idlist");
            notNullRequestItem.RemoveAttribute("where");

            for (int i = 0; i < versionedItemsWithProperties.Count; i++)
            {
                notNullRequestItem.SetAttribute("id", versionedItemsWithProperties[i]["id"].ToString());
                // Rebuilt each pass with no args object; handlers only see itemDom.
                Dictionary<XmlDocument, object> eventDataCollection = new Dictionary<XmlDocument, object>
                {
                    { itemDom, null }
                };
                Execute(itemTypeInfo, "onBeforeVersion", EventSpecificData.OnBeforeVersion, eventDataCollection, true, ServerEventVersion.All);
            }
        }

        /// <summary>
        /// The map goes from old id to new id, and every AfterVersionEventArgs receives the whole
        /// map.
        /// </summary>
        public void OnAfterVersion(ItemTypeInfo itemTypeInfo, Dictionary<string, string> oldIdsNewIdsDictionary)
        {
            var onAfterVersionEvents = this.GetServerEventsToExecute(itemTypeInfo, "onAfterVersion", ServerEventVersion.All);
            // Returning here skips the item fetch below when no handler exists.
            if (onAfterVersionEvents.Count == 0)
            {
                return;
            }

            var eventDataCollection = new Dictionary<XmlDocument, object>();
            // Keyed by new id, so two old ids mapping to one new id make Add throw.
            var eventDataForId = new Dictionary<string, object>(oldIdsNewIdsDictionary.Count);

            foreach (var dicEntry in oldIdsNewIdsDictionary)
            {
                eventDataForId.Add(dicEntry.Value, new AfterVersionEventArgs(itemTypeInfo.Id, dicEntry.Value, oldIdsNewIdsDictionary));
            }

            //fire first the old version server events
            var any1x = onAfterVersionEvents.Any(e => e.ServerEventVersion == ServerEventVersion.Version1);
            // If any handler is Version1, every handler receives one document per new item with
            // its own args. Otherwise a single '<Item />' document carries args with an empty id.
            // A mix of versions therefore also gets per-item documents.
            if (any1x)
            {
                var newIds = eventDataForId.Keys.ToArray(); //by design in 1x all the new ids stays first
                var itemsDom = BaseXml.CreateNewXMLDocument();
                // Loads the new items, and OrderResult pairs each id with its item node in newIds
                // order. Each node is imported into its own document so that args are keyed per
                // item.
                this._getItem.FillItem(itemTypeInfo, newIds, null, "1", null, null, null, itemsDom);
                var orderedItemsDoms = GetItemInternal.OrderResult(itemTypeInfo, newIds, itemsDom);

                foreach (var orderedItemsDom in orderedItemsDoms)
                {
                    var oneItemDom = BaseXml.CreateNewXMLDocument();
                    oneItemDom.AppendChild(oneItemDom.ImportNode(orderedItemsDom.Value, true));
                    eventDataCollection.Add(oneItemDom, eventDataForId[orderedItemsDom.Key]);
                }
            }
            else
            {
                var emptyDom = BaseXml.CreateNewXMLDocument();
                emptyDom.LoadXml("<Item />");
                eventDataCollection.Add(emptyDom, new AfterVersionEventArgs(itemTypeInfo.Id, string.Empty, oldIdsNewIdsDictionary));
            }

            Execute(itemTypeInfo, "onAfterVersion", EventSpecificData.OnAfterVersion, eventDataCollection, true);
        }

        /// <summary>
        /// Handlers get inDom with args naming the item being updated and all ids to update.
        /// </summary>
        public void OnBeforeUpdate(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string itemId, string[] idsToUpdate, bool doRunServerEvents)
        {
            OnBeforeUpdateEventArgs onBeforeUpdateEventArgs = new OnBeforeUpdateEventArgs(itemId, idsToUpdate);
            Dictionary<XmlDocument, object> eventDataCollection = new Dictionary<XmlDocument, object>();
            eventDataCollection.Add(inDom, onBeforeUpdateEventArgs);
            Execute(itemTypeInfo, "onBeforeUpdate", EventSpecificData.OnBeforeUpdate, eventDataCollection, doRunServerEvents);
        }

        /// <summary>
        /// Follows the OnAfterVersion pattern, but the ids are the map's values, the item fetch
        /// follows doRunServerEvents, and the non-Version1 args get a null id rather than an empty
        /// string.
        /// </summary>
        public void OnAfterUpdate(ItemTypeInfo itemTypeInfo, Dictionary<string, string> oldIdsNewIdsMap, bool doRunServerEvents)
        {
            var ids = oldIdsNewIdsMap.Values.ToArray();
            var onAfterUpdateEvents = this.GetServerEventsToExecute(itemTypeInfo, "onAfterUpdate", ServerEventVersion.All);
            if (onAfterUpdateEvents.Count == 0)
            {
                return;
            }

            var any1x = onAfterUpdateEvents.Any(e => e.ServerEventVersion == ServerEventVersion.Version1);

            var eventDataCollection = new Dictionary<XmlDocument, object>();
            if (any1x)
            {
                var itemsDom = BaseXml.CreateNewXMLDocument();
                this._getItem.FillItem(itemTypeInfo, ids, null, doRunServerEvents ? "1" : "0", null, null, null, itemsDom);

                var orderedItemsDoms = GetItemInternal.OrderResult(itemTypeInfo, ids, itemsDom);

                foreach (var orderedItemsDom in orderedItemsDoms)
                {
                    var oneItemDom = BaseXml.CreateNewXMLDocument();
                    oneItemDom.AppendChild(oneItemDom.ImportNode(orderedItemsDom.Value, true));
                    // The args take the id from the ordered pair, so no separate per-id map is
                    // built.
                    eventDataCollection.Add(oneItemDom, new OnAfterUpdateEventArgs(itemTypeInfo.Id, orderedItemsDom.Key, oldIdsNewIdsMap));
                }
            }
            else
            {
                var emptyNode = BaseXml.CreateNewXMLDocument();
                emptyNode.LoadXml("<Item />");
                eventDataCollection.Add(emptyNode, new OnAfterUpdateEventArgs(itemTypeInfo.Id, null, oldIdsNewIdsMap));
            }

            // Unlike OnAfterVersion, handlers that are not required are skipped when
            // doRunServerEvents is false; the item fetch above still takes place.
            Execute(itemTypeInfo, "onAfterUpdate", EventSpecificData.OnAfterUpdate, eventDataCollection, doRunServerEvents);

        }

        /// <summary>
        /// The args get no single id (null), only the whole idsToProcess array.
        /// </summary>
        public void OnBeforeDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string[] idsToProcess, bool doRunServerEvents)
        {
            OnBeforeDeleteEventArgs onBeforeDeleteEventArgs = new OnBeforeDeleteEventArgs(null, idsToProcess);
            Dictionary<XmlDocument, object> eventDataCollection = new Dictionary<XmlDocument, object>();
            eventDataCollection.Add(inDom, onBeforeDeleteEventArgs);
            Execute(itemTypeInfo, "onBeforeDelete", EventSpecificData.OnBeforeDelete, eventDataCollection, doRunServerEvents);
        }

        public void OnAfterDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string id, bool doRunServerEvents)
        {
            // The id goes in both alone and as a one-element array, e.g. 'X' and ['X'].
            OnAfterDeleteEventArgs onAfterDeleteEventArgs = new OnAfterDeleteEventArgs(id, new string[] { id });
            Dictionary<XmlDocument, object> eventDataCollection = new Dictionary<XmlDocument, object>();
            eventDataCollection.Add(inDom, onAfterDeleteEventArgs);
            Execute(itemTypeInfo, "onAfterDelete", EventSpecificData.OnAfterDelete, eventDataCollection, doRunServerEvents);
        }

        /// <summary>
        /// Writes into outDom the Server Event items an ItemType inherits through its morphae
        /// sources, leaving out those defined on the ItemType itself. The type check ignores case,
        /// so 'itemtype' is accepted.
        /// </summary>
        public void GetInheritedServerEvents(XmlElement item, XmlDocument outDom)
        {
            if (!string.Equals(item.GetAttribute("type"), "ItemType", StringComparison.OrdinalIgnoreCase))
            {
                throw new InnovatorServerException("Item 'type' attribute can have only 'ItemType' value.");
            }

            string itemTypeId = item.GetAttribute("id");
            ItemTypeInfo itemTypeInfo;
            try
            {
                itemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);
            }
            catch (ItemTypeNotFoundException exception)
            {
                // An unknown id is reported as a SOAP fault in outDom with the no-items-found code
                // instead of being thrown.
                exception.ToSoapFault(outDom);
                Soap.SetFaultCode(outDom, FaultCodes.GetItem_NoItemsFound);
                return;
            }

            // The result holds one ServerEventsList per ancestor, so it is empty exactly when the
            // ItemType has no morphae sources; outDom is then left unchanged.
            IEnumerable<ServerEventsList> result = GetInheritedServerEventsRecursive(itemTypeInfo, true);
            if (!result.Any())
            {
                return;
            }

            // Distinct ids in first-seen order; an event reached through two sources is fetched
            // only once.
            List<string> serverEventsIds = new List<string>();
            foreach (ServerEventsList servEventList in result)
            {
                int servEventCount = servEventList.Count;
                for (int i = 0; i < servEventCount; i++)
                {
                    string serverEventId = servEventList[i].Id;
                    if (!serverEventsIds.Contains(serverEventId))
                    {
                        serverEventsIds.Add(serverEventId);
                    }
                }
            }

            ItemTypeInfo serverEventItemType = _cacheItemType.GetItemType(CriteriaType.Name, "Server Event");
            _getItem.FillItem(serverEventItemType, serverEventsIds, null, null, null, null, null, outDom);

            // Removes the method_code of each related Method inside the Server Event items, so the
            // response lists handlers without their code. The path matches Envelope and Body in
            // the SOAP 1.1 namespace or in none.
            foreach (XmlNode removeNode in outDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item[@type='Server Event']/related_id/Item[@type='Method']/method_code"))
            {
                removeNode.ParentNode.RemoveChild(removeNode);
            }

            GetItemInternal.OrderResult(serverEventItemType, serverEventsIds.ToArray(), outDom);
        }

        /// <summary>
        /// A new VersionExecuteStrategy for each call, sharing this class's dependencies.
        /// </summary>
        private IServerEventExecuteStrategy GetDefaultExecuteStrategy()
        {
            return new VersionExecuteStrategy(_errorLookup, _getItem, _methodEvaluator, _secPermissions);
        }

        /// <summary>
        /// Each source contributes its ancestors' lists first, then its own. With root R, source A,
        /// and A's source B, the call with true returns [B, A]. Only the top level can be skipped,
        /// since recursive calls pass false.
        /// </summary>
        private IEnumerable<ServerEventsList> GetInheritedServerEventsRecursive(ItemTypeInfo itemTypeInfo, bool ignoreEventsFromPassedItemType)
        {
            List<ServerEventsList> serversEventsInfos = new List<ServerEventsList>();
            foreach (string morphaeSourceId in itemTypeInfo.MorphaeSourceIds)
            {
                ItemTypeInfo popupItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Id, morphaeSourceId);
                serversEventsInfos.AddRange(GetInheritedServerEventsRecursive(popupItemTypeInfo, false));
            }

            if (!ignoreEventsFromPassedItemType)
            {
                serversEventsInfos.Add(this._cacheServerEvents.GetServerEvents(itemTypeInfo.Id));
            }

            return serversEventsInfos;
        }

        /// <summary>
        /// Returns specific Server Event data from MetadataCache by Server event name and ItemType id.
        /// </summary>
        public IList<ServerEventInfo> GetServerEventsHandlerMethodsFromCache(string itemTypeId, string serverEventName)
        {
            // Case-sensitive exact match in cache order, so 'OnGet' does not match 'onGet'; with
            // no match the list is empty.
            List<ServerEventInfo> serverEventInfos = new List<ServerEventInfo>();
            ServerEventsList serverEventsList = _cacheServerEvents.GetServerEvents(itemTypeId);
            int serverEventsCount = serverEventsList.Count;
            for (int i = 0; i < serverEventsCount; i++)
            {
                ServerEventInfo serverEventInfo = serverEventsList[i];
                if (string.Equals(serverEventName, serverEventInfo.ServerEventName, System.StringComparison.Ordinal))
                {
                    serverEventInfos.Add(serverEventInfo);
                }
            }

            return serverEventInfos;
        }

        /// <summary>
        /// Runs every handler of the event through a SyncEventExecuteStrategy, with no version
        /// filter and non-required handlers included. The response is a plain new XmlDocument, and
        /// the bool result is dropped.
        /// </summary>
        public void ExecuteSyncEvents(
          ItemTypeInfo itemTypeInfo, Dictionary<XmlDocument, object> eventDataCollection, string eventName, EventSpecificData eventSpecificData)
        {
            IServerEventExecuteStrategy syncEventExecuteStrategy = new SyncEventExecuteStrategy(this._methodEvaluator);
            XmlDocument xmlDocument = new XmlDocument();
            Execute(xmlDocument, itemTypeInfo, eventName, eventSpecificData, eventDataCollection, true, ServerEventVersion.All, syncEventExecuteStrategy);
        }

        /// <summary>
        /// Event names allowing one handler per item type, inherited handlers counted; Execute
        /// throws when it finds more.
        /// </summary>
        private static readonly string[] ListOfOnXxxServerEvents =
        {
            "onGet",
            "onAdd",
            "onDelete",
            "onUpdate",
            "onLock",
            "onUnlock"
        };
    }
}
