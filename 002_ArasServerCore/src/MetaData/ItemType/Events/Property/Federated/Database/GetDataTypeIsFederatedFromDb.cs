/*
 * Reads the stored data_type and is_federated values of one property, looked up by id through
 * IGetItem for the given item type. It returns them as strings, which
 * ActualizeDataTypeAndIsFederated uses to fill gaps in an update.
 */
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property.Federated.Database;

#nullable enable

internal sealed record GetDataTypeIsFederatedFromDb(ItemTypeInfo ItemType, string PropertyId) : IAction<(string DataType, string IsFederated)>;

internal sealed class GetDataTypeIsFederatedFromDbHandler : IActionHandler<GetDataTypeIsFederatedFromDb, (string DataType, string IsFederated)>
{
	private readonly IGetItem _getItem;

	public GetDataTypeIsFederatedFromDbHandler(IGetItem getItem)
	{
		_getItem = getItem;
	}

	public (string DataType, string IsFederated) Invoke(GetDataTypeIsFederatedFromDb action)
	{
		var (itemType, propertyId) = action;
		// Only these two columns are requested for the given property id.
		IInnovatorDataSet info = _getItem.GetItemInfoFromDatabaseById(itemType, new List<string> { "data_type", "is_federated" }, propertyId);
		var databaseDataType = info.GetValue<string>("data_type");
		var databaseIsFederated = info.GetValue<string>("is_federated");
		return (databaseDataType, databaseIsFederated);
	}
}
