/*
 * Raises can_discover to 1 on an item whose can_get child holds "1". A missing can_get or
 * can_discover node leaves the item unchanged, and can_discover is never lowered to 0.
 */
using Aras.Mediator;
using System;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.Access.Properties;

internal sealed record SetCanDiscoverPropertyForAccessIfNeed(XmlNode Item) : IAction;

internal sealed class SetCanDiscoverPropertyForAccessIfNeedHandler : IActionHandler<SetCanDiscoverPropertyForAccessIfNeed>
{
	public void Invoke(SetCanDiscoverPropertyForAccessIfNeed action)
	{
		var item = action.Item;
		var canGetNode = item.SelectSingleNode("can_get");
		if (canGetNode is null)
		{
			return;
		}

		if (string.Equals(canGetNode.InnerText, "1", StringComparison.OrdinalIgnoreCase))
		{
			var canDiscoverNode = item.SelectSingleNode("can_discover");
			if (canDiscoverNode != null)
			{
				canDiscoverNode.InnerText = "1";
			}
		}
	}
}
