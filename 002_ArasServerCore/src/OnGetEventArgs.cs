#nullable disable
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnGet event.
/// </summary>
public class OnGetEventArgs
{
	/// <summary>
	/// Captures the full argument set of the default get so a handler can call it with its own
	/// output document.
	/// </summary>
	private readonly XmlElement _item;
	private readonly XmlDocument _inDom;
	private readonly ItemTypeInfo _itemType;
	private readonly bool _maxGeneration;
	private readonly InnovatorDBCommandParameterCollection _pars;
	private readonly int _curLevel;
	private readonly int _maxLevel;
	private readonly GetItemInternal.GetItemDefaultImplementation _getItem;

	/// <summary>
	/// Gets a value indicating whether flag of ignoring permissions must be done or not.
	/// </summary>
	public bool ForceIgnorePermissions { get; }

	public bool TemporaryFlagForIR058161PreventsExceptionThrownFromGetItem { get; set; }

	/// <summary>
	/// The recursion levels are passed through unchanged, so the base get keeps the caller's depth
	/// limit.
	/// </summary>
	internal OnGetEventArgs(XmlElement item,
		XmlDocument inDom,
		ItemTypeInfo itemType,
		bool maxGeneration,
		bool forceIgnorePermissions,
		InnovatorDBCommandParameterCollection pars,
		int curLevel,
		int maxLevel,
		GetItemInternal.GetItemDefaultImplementation baseGetItem)
	{
		_item = item;
		_inDom = inDom;
		_itemType = itemType;
		_maxGeneration = maxGeneration;
		ForceIgnorePermissions = forceIgnorePermissions;
		_pars = pars;
		_curLevel = curLevel;
		_maxLevel = maxLevel;
		_getItem = baseGetItem;
	}

	/// <summary>
	/// Calls default Get item logic implementation. The result is written to the given XML document.
	/// </summary>
	public void BaseGetItem(XmlDocument outDom)
	{
		// Uses the permission flag given at construction.
		_getItem(_item, _inDom, outDom, _itemType, _maxGeneration, ForceIgnorePermissions, _pars, _curLevel, _maxLevel);
	}

	/// <summary>
	/// The flag applies only to this call; the ForceIgnorePermissions property is left unchanged.
	/// </summary>
	public void BaseGetItem(XmlDocument outDom, bool forceIgnorePermissions)
	{
		_getItem(_item, _inDom, outDom, _itemType, _maxGeneration, forceIgnorePermissions, _pars, _curLevel, _maxLevel);
	}
}
