/*
 * Lets an OnPromote handler run the default promote step with the item type, criteria, target
 * state and comments captured when the event was raised.
 */
namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnPromote event.
/// </summary>
public class OnPromoteEventArgs
{
	private readonly ItemTypeInfo _pItemTypeInfo;
	private readonly ItemCriteria _pItemCriteria;
	private readonly string _pComments;
	private readonly PromoteItemDefaultImplementation _defaultImplementation;
	public string ToStateName { get; }
	internal OnPromoteEventArgs(ItemTypeInfo itemTypeInfo,
		ItemCriteria itemCriteria,
		string toStateName,
		string comments,
		PromoteItemDefaultImplementation defaultImplementation)
	{
		_pItemTypeInfo = itemTypeInfo;
		_pItemCriteria = itemCriteria;
		ToStateName = toStateName;
		_pComments = comments;
		_defaultImplementation = defaultImplementation;
	}

	/// <summary>
	/// This private overload keeps the item type fixed and takes criteria, state and comments as
	/// arguments; only the public BasePromoteItem calls it, passing the captured values.
	/// </summary>
	private void BasePromoteItem(ItemCriteria itemCriteria,
		string toStateName,
		string comments)
	{
		_defaultImplementation(_pItemTypeInfo, itemCriteria, toStateName, comments);
	}

	/// <summary>
	/// Calls default Promote item logic implementation.
	/// </summary>
	public void BasePromoteItem()
	{
		BasePromoteItem(_pItemCriteria, ToStateName, _pComments);
	}
}
