#nullable disable
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnDelete event.
/// </summary>
public class OnDeleteEventArgs
{
	private readonly string[] _idsToDelete;
	private readonly ItemTypeInfo _itemType;
	internal ItemCriteria ItemCriteria { get; }
	private readonly XmlDocument _inDom;
	private readonly DeleteItemInstructions _instructions;
	private readonly Delete.PurgeItemDefaultImplementation _deleteItem;
	/// <summary>
	/// Keeps every argument of the default purge delegate so a custom OnDelete handler can run the
	/// built-in delete.
	/// </summary>
	internal OnDeleteEventArgs(string[] idsToDelete,
		ItemTypeInfo itemType, ItemCriteria itemCriteria,
		XmlDocument inDom,
		Delete.PurgeItemDefaultImplementation baseDeleteItem,
		DeleteItemInstructions instructions)
	{
		_idsToDelete = idsToDelete;
		_itemType = itemType;
		ItemCriteria = itemCriteria;
		_inDom = inDom;
		_deleteItem = baseDeleteItem;
		_instructions = instructions;
	}

	/// <summary>
	/// Calls default Delete item logic implementation. The result is written to the given XML document.
	/// </summary>
	public void BaseDeleteItem(XmlDocument outDom)
	{
		// Permissions are checked unless the overload with the flag is used.
		BaseDeleteItem(outDom, false);
	}

	/// <summary>
	/// Calls default Delete item logic implementation. The result is written to the given XML document.
	/// </summary>
	public void BaseDeleteItem(XmlDocument outDom, bool forceIgnorePermissions)
	{
		// The flag applies only to this call; the stored ids, type, criteria and instructions are
		// reused unchanged.
		_deleteItem(_idsToDelete, _itemType, ItemCriteria, _inDom, outDom, forceIgnorePermissions, _instructions);
	}
}
