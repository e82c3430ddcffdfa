/*
 * Defines the before-update action for Access items. Its handler takes only the item from the
 * action and runs the step that copies a can_get value of 1 into can_discover.
 */
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Access.Properties;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.Access;

internal sealed record ExecuteAccessBeforeUpdateEvent(
	UpdateItemInstructions Instructions,
	XmlElement Item,
	UpdatedItemInfoFromDb ItemInfoFromDb) : IAction;

internal sealed class ExecuteAccessBeforeUpdateEventHandler(
	IActionProcessor _actionProcessor) : IActionHandler<ExecuteAccessBeforeUpdateEvent>
{
	public void Invoke(ExecuteAccessBeforeUpdateEvent action)
	{
		var item = action.Item;

		_actionProcessor.Process(new SetCanDiscoverPropertyForAccessIfNeed(item));
	}
}
