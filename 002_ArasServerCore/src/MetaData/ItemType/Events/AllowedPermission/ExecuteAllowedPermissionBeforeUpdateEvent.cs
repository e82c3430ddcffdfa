/*
 * Before-update handler for allowed-permission rows that registers a permission check only when
 * is_default changes. It reads the stored is_default and source_id by item id and compares the
 * stored flag with the incoming one. It passes "1" when the row becomes default and "0" when it
 * stops being default.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.AllowedPermission;

internal sealed record ExecuteAllowedPermissionBeforeUpdateEvent(
	ItemTypeInfo ItemType,
	XmlElement Item) : IAction;

internal sealed class ExecuteAllowedPermissionBeforeUpdateEventHandler(
	IErrorLookup errorLookup,
	IGetItem getItem,
	ITransaction transaction) : IActionHandler<ExecuteAllowedPermissionBeforeUpdateEvent>
{
	public void Invoke(ExecuteAllowedPermissionBeforeUpdateEvent action)
	{
		var item = action.Item;
		var itemType = action.ItemType;
		var itemId = XmlItem.GetNotEmptyId(item, errorLookup);

		var dbRel = getItem.GetItemInfoFromDatabase(itemType, ["is_default", "source_id"], new ItemCriteria(errorLookup, "id", itemId));
		var dbIsDef = Conversions.ToBoolean(dbRel["is_default", false]);

		// An is_default that is missing from the update counts as not default, so leaving the flag
		// out of an update to a default row registers "0".
		var newIsDef = string.Equals(BaseXml.GetNodeElement(item, "is_default"), "1", StringComparison.Ordinal);

		var secId = BaseXml.GetNodeElement(item, "source_id");
		// An update that omits source_id falls back to the stored value.
		if (string.IsNullOrEmpty(secId))
		{
			secId = (string)dbRel["source_id"];
		}

		if (newIsDef && !dbIsDef)
		{
			transaction.TransactionAddPermissionToCheck(secId, "1");
		}

		if (!newIsDef & dbIsDef)
		{
			transaction.TransactionAddPermissionToCheck(secId, "0");
		}
	}
}
