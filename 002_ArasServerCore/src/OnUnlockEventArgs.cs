/*
 * Carries the values of an unlock request so an OnUnlock handler can invoke the default unlock
 * logic through BaseUnlockItem.
 */
#nullable disable
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnUnlock event.
/// </summary>
public class OnUnlockEventArgs
{
	private readonly ItemTypeInfo _itemType;
	private readonly XmlDocument _itemDom;
	private readonly XmlElement _item;
	/// <summary>
	/// This is a reference to the caller's list, and the delegate receives that same list instance.
	/// </summary>
	private readonly List<string> _idsToUnlock;
	private readonly InnovatorDBCommandParameterCollection _pars;
	private readonly string _tblName;
	private readonly string _typeId;
	private readonly LockUnlock.UnlockItemDefaultImplementation _baseUnlockItem;

	internal OnUnlockEventArgs(ItemTypeInfo itemType,
		XmlDocument itemDom,
		XmlElement item,
		List<string> idsToUnlock,
		InnovatorDBCommandParameterCollection pars,
		string tblName,
		string typeId,
		LockUnlock.UnlockItemDefaultImplementation baseUnlockItem)
	{
		_itemType = itemType;
		_itemDom = itemDom;
		_item = item;
		_idsToUnlock = idsToUnlock;
		_pars = pars;
		_tblName = tblName;
		_typeId = typeId;
		_baseUnlockItem = baseUnlockItem;
	}

	/// <summary>
	/// The delegate gets only the captured values, from item type to type id, in constructor order.
	/// </summary>
	public void BaseUnlockItem(XmlDocument responseDom)
	{
		_baseUnlockItem(_itemType, _itemDom, _item, _idsToUnlock, _pars, _tblName, _typeId);
	}
}
