/*
 * Wraps another item-type event action factory and overrides only the before-add and before-update
 * steps, which build allowed-permission actions. Every other Create method passes its arguments
 * unchanged to the wrapped factory and returns whatever that factory builds. The wrapped factory
 * is fixed at construction, so the after-add, after-update, onAdd, onDelete, onGet, onUpdate,
 * onLock and onUnlock results depend entirely on it.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.AllowedPermission
{
	internal class CoreAllowedPermissionItemTypeEventsActionFactory : ICoreItemTypeEventsActionFactory
	{
		/// <summary>
		/// Receives all delegated calls; it is not checked for null, so a null here only shows up
		/// as a NullReferenceException on the first delegated Create call.
		/// </summary>
		private readonly ICoreItemTypeEventsActionFactory _defaultFactory;

		public CoreAllowedPermissionItemTypeEventsActionFactory(ICoreItemTypeEventsActionFactory defaultFactory)
		{
			_defaultFactory = defaultFactory;
		}

		public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
			=> _defaultFactory.CreateAfterAddAction(item, itemTypeTableName);

		public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate)
			=> _defaultFactory.CreateAfterUpdateAction(idsToUpdate);

		/// <summary>
		/// Replaces the wrapped factory's before-add action instead of adding to it; the wrapped
		/// factory is never asked for one.
		/// </summary>
		public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom) => new ExecuteAllowedPermissionBeforeAddEvent(item, errorDom);

		/// <summary>
		/// Only itemType and item reach the new action; instructions and itemInfoFromDb are
		/// accepted to match the interface but dropped.
		/// </summary>
		public IAction CreateBeforeUpdateAction(ItemTypeInfo itemType, UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb) => new ExecuteAllowedPermissionBeforeUpdateEvent(itemType, item);

		public IAction<bool> CreateOnAddAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, OnAddEventArgs eventData)
			=> _defaultFactory.CreateOnAddAction(itemType, inDom, outDom, eventData);

		public IAction<bool> CreateOnDeleteAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnDeleteEventArgs eventData)
			=> _defaultFactory.CreateOnDeleteAction(itemType, inDom, outDom, eventSpecificData, eventData);

		public IAction<bool> CreateOnGetAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, object eventData)
			=> _defaultFactory.CreateOnGetAction(itemType, inDom, outDom, eventSpecificData, eventData);

		public IAction<bool> CreateOnUpdateAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnUpdateEventArgs eventData)
			=> _defaultFactory.CreateOnUpdateAction(itemType, inDom, outDom, eventSpecificData, eventData);

        public IAction<bool> CreateOnLockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnLockEventArgs eventData)
            => _defaultFactory.CreateOnLockAction(itemType, inDom, outDom, eventSpecificData, eventData);

        public IAction<bool> CreateOnUnlockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, Abstractions.Internal.EventSpecificData eventSpecificData, OnUnlockEventArgs eventData)
            => _defaultFactory.CreateOnUnlockAction(itemType, inDom, outDom, eventSpecificData, eventData);
    }
}
