/*
 * Captures an update request so an OnUpdate handler can run the default update logic through
 * BaseUpdateItem, which writes into the response document the handler passes.
 */
#nullable disable
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnUpdate event.
/// </summary>
public class OnUpdateEventArgs
{
	private readonly XmlDocument _itemDom;
	private readonly UpdateItemInstructions _instructions;
	private readonly XmlElement _item;
	private readonly ItemTypeInfo _itemType;
	private readonly bool _doRunServerEvents;
	private readonly bool _resetPermission;
	private readonly bool _doGetItem;
	private readonly bool _doUnlock;
	private readonly UpdateItemInternal.UpdateItemDefaultImplementation _updateItem;
	internal string[] IdsToUpdate { get; }

	internal OnUpdateEventArgs(
		XmlDocument itemDom,
		UpdateItemInstructions instructions,
		string[] idsToUpdate,
		XmlElement item,
		ItemTypeInfo itemType,
		bool doRunServerEvents,
		bool resetPermission,
		bool doGetItem,
		bool doUnlock,
		UpdateItemInternal.UpdateItemDefaultImplementation baseUpdateItem)
	{
		_itemDom = itemDom;
		_instructions = instructions;
		IdsToUpdate = idsToUpdate;
		_item = item;
		_itemType = itemType;
		_doRunServerEvents = doRunServerEvents;
		_resetPermission = resetPermission;
		_doGetItem = doGetItem;
		_doUnlock = doUnlock;
		_updateItem = baseUpdateItem;
	}

	public void BaseUpdateItem(XmlDocument responseDom)
	{
		// The one-argument form passes false, so IgnorePermissions is cleared before the default
		// update runs.
		BaseUpdateItem(responseDom, false);
	}

	public void BaseUpdateItem(XmlDocument responseDom, bool forceIgnorePermissions)
	{
		// The flag is set on the stored instructions object before the delegate runs, so the
		// delegate sees it. The setting stays on the instructions after the call, and a later
		// one-argument call sets it back to false.
		_instructions.IgnorePermissions = forceIgnorePermissions;
		_updateItem(_itemDom, responseDom, _instructions, IdsToUpdate, _item, _itemType, _doRunServerEvents, _resetPermission, _doGetItem, _doUnlock);
	}
}
