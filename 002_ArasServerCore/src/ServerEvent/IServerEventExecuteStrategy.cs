/*
 * Runs a server event for an item type and writes into a response document. It uses event-specific
 * data, the server event info and event data keyed by XmlDocument.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Enums;

namespace Aras.Server.Core.ServerEvent
{
    internal interface IServerEventExecuteStrategy
    {
        void ExecuteServerEvent(
            XmlDocument responseDom,
            ItemTypeInfo itemTypeInfo,
            EventSpecificData eventSpecificData,
            Dictionary<XmlDocument, object> eventDataCollection,
            MetaDataInfo.ServerEventInfo serverEventInfo);
    }
}
