/*
 * Builds the action objects for ItemType events, so that ItemType-specific logic runs on add and
 * update. The before-add, after-add, before-update and after-update methods return
 * ItemType-specific action records, and a matching handler picks up each one. Every On* method
 * (add, delete, get, update, lock, unlock) passes its arguments unchanged to the wrapped default
 * factory. ItemTypes therefore share the default behaviour for those events.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal class CoreItemTypeItemTypeEventsActionFactory : ICoreItemTypeEventsActionFactory
    {
        /// <summary>
        /// Fallback factory that every On* method forwards to. It must be non-null for any On* call
        /// to succeed, because the constructor stores it as given.
        /// </summary>
        private readonly ICoreItemTypeEventsActionFactory _defaultFactory;

        public CoreItemTypeItemTypeEventsActionFactory(ICoreItemTypeEventsActionFactory defaultFactory)
        {
            _defaultFactory = defaultFactory;
        }

        /// <summary>
        /// The action is IAction&lt;string&gt; because its handler returns the table name that it
        /// generates for the new ItemType.
        /// </summary>
        public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
        {
            return new ExecuteItemTypeAfterAddEvent(item, itemTypeTableName);
        }

        /// <summary>
        /// The ids are carried as given; the handler enumerates them once and clears cached
        /// RelationshipType entries for each.
        /// </summary>
        public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate)
        {
            return new ExecuteItemTypeAfterUpdateEvent(idsToUpdate);
        }

        /// <summary>
        /// The error document is handed on so that the default before-add step it triggers can
        /// report errors into it.
        /// </summary>
        public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom)
        {
            return new ExecuteItemTypeBeforeAddEvent(item, errorDom);
        }

        /// <summary>
        /// The built action carries only the incoming item and the snapshot read from the database.
        /// </summary>
        public IAction CreateBeforeUpdateAction(
            ItemTypeInfo itemType,
            UpdateItemInstructions instructions,
            XmlElement item,
            UpdatedItemInfoFromDb itemInfoFromDb)
        {
            return new ExecuteItemTypeBeforeUpdateEvent(item, itemInfoFromDb);
        }

        public IAction<bool> CreateOnAddAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            OnAddEventArgs eventData)
        {
            // Result, including any null the default factory returns, goes back to the caller as
            // is.
            return _defaultFactory.CreateOnAddAction(
                itemType,
                inDom,
                outDom,
                eventData);
        }

        public IAction<bool> CreateOnDeleteAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnDeleteEventArgs eventData)
        {
            return _defaultFactory.CreateOnDeleteAction(
                itemType,
                inDom,
                outDom,
                eventSpecificData,
                eventData);
        }

        public IAction<bool> CreateOnGetAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            object eventData)
        {
            return _defaultFactory.CreateOnGetAction(
                itemType,
                inDom,
                outDom,
                eventSpecificData,
                eventData);
        }

        public IAction<bool> CreateOnUpdateAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnUpdateEventArgs eventData)
        {
            return _defaultFactory.CreateOnUpdateAction(
                itemType,
                inDom,
                outDom,
                eventSpecificData,
                eventData);
        }

        public IAction<bool> CreateOnLockAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnLockEventArgs eventData)
        {
            return _defaultFactory.CreateOnLockAction(
                itemType,
                inDom,
                outDom,
                eventSpecificData,
                eventData);
        }

        public IAction<bool> CreateOnUnlockAction(
            ItemTypeInfo itemType,
            XmlDocument inDom,
            XmlDocument outDom,
            EventSpecificData eventSpecificData,
            OnUnlockEventArgs eventData)
        {
            return _defaultFactory.CreateOnUnlockAction(
                itemType,
                inDom,
                outDom,
                eventSpecificData,
                eventData);
        }
    }
}
