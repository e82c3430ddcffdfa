/*
 * Supplies the default per-item-type hooks that the server calls around add, update, delete, get
 * and lifecycle promotion. The add and update Before/After hooks do nothing here, except
 * BeforeAdd, which clears the error document. Subclasses call the base hook first and then act on
 * the request XML. The On... hooks all route through one helper. That helper asks the server
 * events service to run the named event for the item type held in ItemTypeInfoModel, passing the
 * input document paired with its event data. The get hook can swallow a fault when a flag is set,
 * and the two promote hooks that take no output document create a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [Serializable]
    class ItemTypeInfoEvents
    {
        /// <summary>
        /// This is the item type whose server events are run. It is set once in the constructor and
        /// cannot be reassigned afterwards.
        /// </summary>
        internal ItemTypeInfo ItemTypeInfoModel { get; }

        internal ItemTypeInfoEvents(ItemTypeInfo itemTypeInfoModel)
        {
            ItemTypeInfoModel = itemTypeInfoModel;
        }

        internal virtual void AfterAdd(XmlElement item, ref string itemTypeTableName, ICache cache, ICacheItemType cacheItemType, ICacheList cacheList, IDatabase db, IAddItem addItem, IGetItem getItem, IErrorLookup errorLookup, IPermissions permissions, IPropertyValidator propertyValidator)
        { }
        internal virtual void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup, IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
        {
            // The error document is emptied so errors from earlier work do not carry into this
            // add. Overrides keep this only if they call the base first.
            errorDom.RemoveAll();
        }
        internal virtual void BeforeUpdate(UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb, IDatabase db, IErrorLookup errorLookup, ITransaction transaction, ICache cache, IDelete deleteItem, IAddItem addItem, IGetItem getItem, IPermissions permissions, IGuidModule guid, ITokenProtectedFunctions tokenProtectedFunctions, IPropertyValidator propertyValidator)
        { }

        internal virtual void AfterUpdate(IEnumerable<string> idsToUpdate, IInnovatorDatabase innovatorDatabase, ICache cache, ICacheItemType cacheItemType, ICacheRelationshipType cacheRelationshipType, IPropertyValidator propertyValidator)
        { }

        internal virtual bool OnDelete(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnDeleteEventArgs eventData)
        {
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onDelete", eventSpecificData, eventData);
        }
        internal virtual bool OnAdd(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, OnAddEventArgs eventData)
        {
            // Unlike the other hooks, add always passes the fixed Add | Execute flags instead of a
            // value from the caller.
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onAdd", EventSpecificData.Add | EventSpecificData.Execute, eventData);
        }
        internal virtual bool OnUpdate(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnUpdateEventArgs eventData)
        {
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onUpdate", eventSpecificData, eventData);
        }
        internal virtual bool OnGet(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
        {
            bool retVal;
            try
            {
                retVal = ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onGet", eventSpecificData, eventData);
            }
            catch (InnovatorServerException soapFaultException)
            {
                // This is preset to true so that a swallowed fault still returns true.
                retVal = true;
                bool exceptionShouldBeThrown = true;
                // The fault is swallowed only when eventData is an OnGetEventArgs with the flag
                // set and the fault is a zero fault. Any other case rethrows, including eventData
                // of another type or a null eventData.
                if ((eventData as OnGetEventArgs)?.TemporaryFlagForIR058161PreventsExceptionThrownFromGetItem == true)
                {
                    exceptionShouldBeThrown = !Soap.HasZeroFault(soapFaultException.ToSoapFault());
                }
                if (exceptionShouldBeThrown)
                {
                    // A bare throw rethrows the caught exception with its original stack trace.
                    throw;
                }
            }
            return retVal;
        }
        internal virtual bool OnBeforePromote(IServerEvents serverEvents, XmlDocument inDom, EventSpecificData eventSpecificData, object eventData)
        { 
            // The caller supplies no output document, so a new one is made just for Execute.
            // Whatever the events write to it is not returned.
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onBeforePromote", eventSpecificData, eventData);
        }
        internal virtual bool OnPromote(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
        {
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onPromote", eventSpecificData, eventData);
        }
        internal virtual bool OnAfterPromote(IServerEvents serverEvents, XmlDocument inDom, EventSpecificData eventSpecificData, object eventData)
        {
            // As with onBeforePromote, the output document is local, and any output the event
            // produces is discarded.
            XmlDocument outDom = BaseXml.CreateNewXMLDocument();
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onAfterPromote", eventSpecificData, eventData);
        }
        internal virtual bool OnAfterResetLifecycle(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
        {
            return ExecuteOnXxxServerEvent(serverEvents, inDom, outDom, "onAfterResetLifecycle", eventSpecificData, eventData);
        }

        private bool ExecuteOnXxxServerEvent(IServerEvents serverEvents, XmlDocument inDom, XmlDocument outDom, string eventName, EventSpecificData eventSpecificData, object eventData)
        {
            // The input document and its event data are wrapped as the single entry of a
            // dictionary. The call passes true, all event versions and null for the remaining
            // parameters of Execute. The result of Execute is returned as is.
            return serverEvents.Execute(outDom, ItemTypeInfoModel, eventName, eventSpecificData, new Dictionary<XmlDocument, object> { { inDom, eventData } }, true, MetaDataInfo.ServerEventVersion.All, null);
        }
    }
}
