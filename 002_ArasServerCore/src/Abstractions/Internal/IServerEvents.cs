/*
 * Runs server events for an item type, either by event name through the Execute overloads or
 * through hooks fired before and after delete, version, copy and update. eventDataCollection pairs
 * each XmlDocument with its event data object, and most members take a doRunServerEvents flag.
 * ServerEventVersion picks which version of events to run on the longer Execute overloads.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using Aras.Server.Core.ServerEvent;
using Aras.Server.Core.MetaDataInfo;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IServerEvents
    {
        void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents);
        void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents, ServerEventVersion serverEventVersionToExecute);
        /// <summary>
        /// Unlike the two void overloads, returns a bool and also takes a response document and an
        /// IServerEventExecuteStrategy.
        /// </summary>
        bool Execute(XmlDocument responseDom, ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents, ServerEventVersion serverEventVersionToExecute, IServerEventExecuteStrategy executeStrategy);
        void OnBeforeDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string[] idsToProcess, bool doRunServerEvents);
        void OnAfterDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string id, bool doRunServerEvents);
        /// <summary>
        /// Receives per-item property dictionaries before versioning, while OnAfterVersion below
        /// gets a map from old ids to new ids.
        /// </summary>
        void OnBeforeVersion(ItemTypeInfo itemTypeInfo, XmlDocument itemDom, IList<ListDictionary> versionedItemsWithProperties);
        void OnAfterVersion(ItemTypeInfo itemTypeInfo, Dictionary<string, string> oldIdsNewIdsDictionary);
        void OnAfterCopy(ItemTypeInfo itemTypeInfo, XmlDocument inDom, XmlDocument responseDom, CopiedItemsList copiedItemsList);
        void OnAfterUpdate(ItemTypeInfo itemTypeInfo, Dictionary<string, string> oldIdsNewIdsMap, bool doRunServerEvents);
        void OnBeforeUpdate(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string itemId, string[] idsToUpdate, bool doRunServerEvents);
        void GetInheritedServerEvents(XmlElement item, XmlDocument outDom);
        /// <summary>
        /// Looks up handlers by item type id and event name instead of by ItemTypeInfo.
        /// </summary>
        IList<ServerEventInfo> GetServerEventsHandlerMethodsFromCache(string itemTypeId, string serverEventName);
        void ExecuteSyncEvents(ItemTypeInfo itemTypeInfo, Dictionary<XmlDocument, object> eventDataCollection, string eventName, EventSpecificData eventSpecificData);
    }
}
