#nullable disable
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnAdd event.
/// </summary>
public class OnAddEventArgs
{
	private readonly AddItemInternal.AddItemDefaultImplementation _addItemImplementation;
	/// <summary>
	/// Holds the add inputs and the default add delegate so a custom OnAdd handler can still run
	/// the built-in logic.
	/// </summary>
	internal OnAddEventArgs(XmlDocument inDom,
		AddItemInternal.AddItemImplementationAdditionalInfo additionalItemInfo,
		XmlDocument outDom,
		XmlDocument relatedItemDom,
		AddItemInternal.AddItemDefaultImplementation defImplementation)
	{
		InDom = inDom;
		OutDom = outDom;
		AdditionalItemInfo = additionalItemInfo;
		RelatedItemDom = relatedItemDom;

		_addItemImplementation = defImplementation;
	}

	internal XmlDocument InDom { get; }

	internal XmlDocument OutDom { get; }

	internal XmlDocument RelatedItemDom { get; }

	internal AddItemInternal.AddItemImplementationAdditionalInfo AdditionalItemInfo { get; }

	/// <summary>
	/// Calls default Add item logic implementation.
	/// </summary>
	public void BaseAddItem()
	{
		// Writes into the OutDom given at construction rather than into a document chosen by the
		// caller.
		_addItemImplementation(InDom, OutDom, AdditionalItemInfo, RelatedItemDom);
	}

	/// <summary>
	/// Calls default Add item logic implementation.
	/// </summary>
	public void BaseAddItem(bool ignorePermissions)
	{
		// Changes the shared additional info, so the flag also applies to any later BaseAddItem
		// call on this instance.
		AdditionalItemInfo.IgnorePermissions = ignorePermissions;
		BaseAddItem();
	}
}
