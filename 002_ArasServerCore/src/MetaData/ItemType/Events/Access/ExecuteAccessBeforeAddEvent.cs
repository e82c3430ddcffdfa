/*
 * Defines the before-add action for Access items and its handler. The handler first runs the
 * default before-add action against the error document, then asks for can_discover to be set when
 * can_get is 1.
 */
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Access.Properties;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.Access;

internal sealed record ExecuteAccessBeforeAddEvent(XmlElement Item, XmlDocument ErrorDom) : IAction;

internal sealed class ExecuteAccessBeforeAddEventHandler(
	IActionProcessor _actionProcessor) : IActionHandler<ExecuteAccessBeforeAddEvent>
{
	public void Invoke(ExecuteAccessBeforeAddEvent action)
	{
		var item = action.Item;
		var errorDom = action.ErrorDom;

		_actionProcessor.Process(new ExecuteDefaultBeforeAddEvent(errorDom));

		_actionProcessor.Process(new SetCanDiscoverPropertyForAccessIfNeed(item));
	}
}
