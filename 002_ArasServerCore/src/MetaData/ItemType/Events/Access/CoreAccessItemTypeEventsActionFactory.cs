/*
 * Wraps another item-type events factory and changes only the before-add and before-update steps
 * for Access items. Every other factory method passes its arguments unchanged to the wrapped
 * factory, so on-add, on-update, on-delete, on-get, lock and unlock keep the default behaviour.
 * The two replaced methods return Access-specific actions, and their handlers are resolved through
 * the mediator.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Access.Properties;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.Access;

internal class CoreAccessItemTypeEventsActionFactory(ICoreItemTypeEventsActionFactory defaultFactory) : ICoreItemTypeEventsActionFactory
{
	public IAction<string> CreateAfterAddAction(XmlElement item, string itemTypeTableName)
	{
		return defaultFactory.CreateAfterAddAction(item, itemTypeTableName);
	}

	public IAction CreateAfterUpdateAction(IEnumerable<string> idsToUpdate)
	{
		return defaultFactory.CreateAfterUpdateAction(idsToUpdate);
	}

	public IAction CreateBeforeAddAction(XmlElement item, XmlDocument errorDom)
	{
		// Replaces the default before-add action. Its handler still runs the default before-add
		// step against errorDom, and then sets can_discover from can_get on the item.
		return new ExecuteAccessBeforeAddEvent(item, errorDom);
	}

	public IAction CreateBeforeUpdateAction(ItemTypeInfo itemType, UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb)
	{
		// itemType is not passed on. Unlike the before-add case, the handler for this action runs
		// only the can_discover step and no default before-update action.
		return new ExecuteAccessBeforeUpdateEvent(instructions, item, itemInfoFromDb);
	}

	public IAction<bool> CreateOnAddAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, OnAddEventArgs eventData)
	{
		return defaultFactory.CreateOnAddAction(itemType, inDom, outDom, eventData);
	}

	public IAction<bool> CreateOnDeleteAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnDeleteEventArgs eventData)
	{
		return defaultFactory.CreateOnDeleteAction(itemType, inDom, outDom, eventSpecificData, eventData);
	}

	public IAction<bool> CreateOnGetAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, object eventData)
	{
		return defaultFactory.CreateOnGetAction(itemType, inDom, outDom, eventSpecificData, eventData);
	}

	public IAction<bool> CreateOnUpdateAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnUpdateEventArgs eventData)
	{
		return defaultFactory.CreateOnUpdateAction(itemType, inDom, outDom, eventSpecificData, eventData);
	}

	public IAction<bool> CreateOnLockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnLockEventArgs eventData)
	{
		return defaultFactory.CreateOnLockAction(itemType, inDom, outDom, eventSpecificData, eventData);
	}

	public IAction<bool> CreateOnUnlockAction(ItemTypeInfo itemType, XmlDocument inDom, XmlDocument outDom, EventSpecificData eventSpecificData, OnUnlockEventArgs eventData)
	{
		return defaultFactory.CreateOnUnlockAction(itemType, inDom, outDom, eventSpecificData, eventData);
	}
}
