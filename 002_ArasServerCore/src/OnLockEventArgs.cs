/*
 * Holds the values of a lock request so an OnLock handler can run the default lock logic later.
 * The constructor stores the item type, criteria, id list, item element, request document, table
 * name, parameters, user and type name, and BaseLockItem passes them to the stored default-lock
 * delegate.
 */
#nullable disable
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnLock event.
/// </summary>
public class OnLockEventArgs
{
	private readonly ItemTypeInfo _itemType;
	private readonly ItemCriteria _itemCriteria;
	private readonly string[] _idlist;
	private readonly XmlElement _item;
	private readonly XmlDocument _inDom;
	private readonly string _tblName;
	private readonly InnovatorDBCommandParameterCollection _pars;
	private readonly string _userId;
	private readonly string _typeName;
	private readonly LockUnlock.LockItemDefaultImplementation _baseLockItem;
	private readonly bool _doGetItem;

	internal OnLockEventArgs(ItemTypeInfo itemType,
		ItemCriteria itemCriteria,
		string[] idlist,
		XmlElement item,
		XmlDocument inDom,
		string tblName,
		InnovatorDBCommandParameterCollection pars,
		string userId,
		string typeName, 
		LockUnlock.LockItemDefaultImplementation baseLockItem,
		bool doGetItem)
	{
		_itemType = itemType;
		_itemCriteria = itemCriteria;
		_idlist = idlist;
		_item = item;
		_inDom = inDom;
		_tblName = tblName;
		_pars = pars;
		_userId = userId;
		_typeName = typeName;
		_baseLockItem = baseLockItem;
		_doGetItem = doGetItem;
	}

	/// <summary>
	/// The handler supplies only the response document. Each call reruns the delegate with the same
	/// captured values, with the stored _doGetItem flag passed just before responseDom.
	/// </summary>
	public void BaseLockItem(XmlDocument responseDom)
	{
		_baseLockItem(_itemType, _itemCriteria, _idlist, _item, _inDom, _tblName, _pars, _userId, _typeName, _doGetItem, responseDom);
	}
}
