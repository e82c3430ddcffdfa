/*
 * Runs a server event's method once for each event data entry, passing that entry's XML document
 * and object along with the shared response document, and stops with an exception as soon as the
 * response holds a fault.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaDataInfo;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.ServerEvent
{
    internal class SyncEventExecuteStrategy : IServerEventExecuteStrategy
    {
        private readonly IMethodEvaluator _methodEvaluator;

        internal SyncEventExecuteStrategy(
            IMethodEvaluator methodEvaluator)
        {
            this._methodEvaluator = methodEvaluator;
        }

        public void ExecuteServerEvent(XmlDocument responseDom, ItemTypeInfo itemTypeInfo,
            EventSpecificData eventSpecificData, Dictionary<XmlDocument, object> eventDataCollection, ServerEventInfo serverEventInfo)
        {
            foreach (KeyValuePair<XmlDocument, object> keyValuePair in eventDataCollection)
            {
                // Permission checks are skipped, and every call writes into the same responseDom,
                // so the fault check after each call stops the loop before any later entry runs.
                this._methodEvaluator.ExecuteMethodById(serverEventInfo.RelatedId, keyValuePair.Key, responseDom,
                    eventSpecificData, keyValuePair.Value, CheckPermissionsMode.NoCheck);

                if (Soap.HasAnyFault(responseDom))
                {
                    throw new InnovatorServerException(responseDom);
                }
            }
        }
    }
}
