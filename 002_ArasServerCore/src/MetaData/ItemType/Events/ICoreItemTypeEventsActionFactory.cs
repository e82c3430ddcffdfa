/*
 * Creates mediator actions for item type events. The before and after builders take item XML
 * together with a table name, an error document, update instructions or database info. The On
 * builders take the item type, the input and output documents and event args, and they return
 * IAction<bool>. After add returns IAction<string>, and the other before and after builders return
 * a plain IAction.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events
{
    internal interface ICoreItemTypeEventsActionFactory
    {
        IAction<string> CreateAfterAddAction(
            XmlElement item,
            string itemTypeTableName);

        IAction CreateBeforeAddAction(
            XmlElement item,
            XmlDocument errorDom);

        IAction CreateBeforeUpdateAction(
            ItemTypeInfo itemType,
            UpdateItemInstructions instructions,
            XmlElement item,
            UpdatedItemInfoFromDb itemInfoFromDb);

        IAction CreateAfterUpdateAction(
            IEnumerable<string> idsToUpdate);

        /// <summary>
        /// OnDelete, OnUpdate, OnGet, OnLock and OnUnlock take EventSpecificData, but OnAdd does
        /// not.
        /// </summary>
        IAction<bool> CreateOnDeleteAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnDeleteEventArgs eventData);

        IAction<bool> CreateOnAddAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            OnAddEventArgs eventData);

        IAction<bool> CreateOnUpdateAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnUpdateEventArgs eventData);

        /// <summary>
        /// Unlike the other On builders, this one types its event data as object rather than as a
        /// dedicated args class.
        /// </summary>
        IAction<bool> CreateOnGetAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            object eventData);

        IAction<bool> CreateOnLockAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnLockEventArgs eventData);

        IAction<bool> CreateOnUnlockAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnUnlockEventArgs eventData);
    }
}
