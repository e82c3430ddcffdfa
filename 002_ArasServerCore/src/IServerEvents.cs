/*
 * Declares server event dispatch: Execute overloads for a named event, hooks around delete,
 * version, copy and update, a cached read of handler methods, and synchronous event execution.
 * Event data is passed in a dictionary keyed by XmlDocument.
 */
using Aras.Server.Core.MetaDataInfo;
using Aras.Server.Core.ServerEvent;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IServerEvents
    {
        /// <summary>
        /// Each Execute overload adds to the one before it: first a ServerEventVersion, then a
        /// response document and an IServerEventExecuteStrategy. Only that last form returns a
        /// bool.
        /// </summary>
        void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents);
        void Execute(ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, bool doRunServerEvents, 
            ServerEventVersion serverEventVersionToExecute);
        bool Execute(XmlDocument responseDom, ItemTypeInfo itemTypeInfo, string eventName, EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, 
            bool doRunServerEvents, ServerEventVersion serverEventVersionToExecute, IServerEventExecuteStrategy executeStrategy);
        /// <summary>
        /// OnBeforeDelete and OnBeforeUpdate take id arrays, while OnAfterDelete and the
        /// single-item argument of OnBeforeUpdate take one id.
        /// </summary>
        void OnBeforeDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string[] idsToProcess, bool doRunServerEvents);
        void OnAfterDelete(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string id, bool doRunServerEvents);
        /// <summary>
        /// Versioned items arrive as a list of ListDictionary property sets. The after hook
        /// receives a map from old ids to new ids.
        /// </summary>
        void OnBeforeVersion(ItemTypeInfo itemTypeInfo, XmlDocument itemDom, IList<System.Collections.Specialized.ListDictionary> versionedItemsWithProperties);
        void OnAfterVersion(ItemTypeInfo itemTypeInfo, Dictionary<string, string> oldIdsNewIdsDictionary);
        void OnAfterCopy(ItemTypeInfo itemTypeInfo, XmlDocument inDom, XmlDocument responseDom, CopiedItemsList copiedItemsList);
        void OnAfterUpdate(ItemTypeInfo itemTypeInfo, string[] idsToProcess, bool doRunServerEvents);
        void OnBeforeUpdate(ItemTypeInfo itemTypeInfo, XmlDocument inDom, string itemId, string[] idsToUpdate, bool doRunServerEvents);
        void GetInheritedServerEvents(XmlElement item, XmlDocument outDom);
        IList<ServerEventInfo> GetServerEventsHandlerMethodsFromCache(string itemTypeId, string serverEventName);

        void ExecuteSyncEvents(ItemTypeInfo itemTypeInfo, Dictionary<XmlDocument, object> eventDataCollection, string eventName, EventSpecificData eventSpecificData);
    }
}
