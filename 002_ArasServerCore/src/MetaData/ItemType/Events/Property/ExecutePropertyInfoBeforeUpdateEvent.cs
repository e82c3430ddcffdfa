/*
 * Runs the before-update checks for a property item of the given item type. The data_type value is
 * validated first, then is_federated is reconciled with the data type, and both steps go through
 * the action processor in that order.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Property.DataType;
using Aras.Server.Core.MetaData.ItemType.Events.Property.Federated;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

internal sealed record ExecutePropertyInfoBeforeUpdateEvent(ItemTypeInfo ItemType, XmlElement Item) : IAction;

internal sealed class ExecutePropertyInfoBeforeUpdateEventHandler : IActionHandler<ExecutePropertyInfoBeforeUpdateEvent>
{
	private readonly IActionProcessor _actionProcessor;

	public ExecutePropertyInfoBeforeUpdateEventHandler(
		IActionProcessor actionProcessor)
	{
		_actionProcessor = actionProcessor;
	}

	public void Invoke(ExecutePropertyInfoBeforeUpdateEvent action)
	{
		var itemType = action.ItemType;
		var item = action.Item;

		// The returned string is discarded; only the validation is needed here.
		_actionProcessor.Process(new ValidateDataType(item));
		_actionProcessor.Process(new HandleIsFederatedBeforeUpdate(itemType, item));
	}
}
