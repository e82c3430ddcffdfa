/*
 * Before-add handler for allowed-permission rows. After the default before-add action runs against
 * the error document, a row whose is_default is exactly "1" registers its source_id with the
 * transaction as a permission to check, passing "1". Any other row registers nothing.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.AllowedPermission;

internal sealed record ExecuteAllowedPermissionBeforeAddEvent(
	XmlElement Item,
	XmlDocument ErrorDom) : IAction;

internal sealed class ExecuteAllowedPermissionBeforeAddEventHandler(
	IActionProcessor actionProcessor,
	ITransaction transaction) : IActionHandler<ExecuteAllowedPermissionBeforeAddEvent>
{
	public void Invoke(ExecuteAllowedPermissionBeforeAddEvent action)
	{
		var item = action.Item;
		var errorDom = action.ErrorDom;

		actionProcessor.Process(new ExecuteDefaultBeforeAddEvent(errorDom));

		var isDefault = BaseXml.GetNodeElement(item, "is_default");
		if (string.Equals(isDefault, "1", System.StringComparison.Ordinal))
		{
			var secId = BaseXml.GetNodeElement(item, "source_id");
			transaction.TransactionAddPermissionToCheck(secId, isDefault);
		}
	}
}
