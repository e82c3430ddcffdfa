/*
 * Completes a property's data type and is_federated values when an update supplies only one of
 * them. The missing value is taken from the stored property record, and the data type string is
 * converted to InnovatorDataType.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Property.Federated.Database;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property.Federated;

#nullable enable

internal sealed record ActualizeDataTypeAndIsFederated(ItemTypeInfo ItemType, string? PropertyId, string? DataTypeName, string? IsFederatedAttribute) : IAction<(InnovatorDataType DataType, string IsFederatedAttribute)>;

internal sealed class ActualizeDataTypeAndIsFederatedHandler : IActionHandler<ActualizeDataTypeAndIsFederated, (InnovatorDataType DataType, string IsFederatedAttribute)>
{
	private readonly IActionProcessor _actionProcessor;

	public ActualizeDataTypeAndIsFederatedHandler(IActionProcessor _actionProcessor)
	{
		this._actionProcessor = _actionProcessor;
	}

	public (InnovatorDataType DataType, string IsFederatedAttribute) Invoke(ActualizeDataTypeAndIsFederated action)
	{
		var (itemType, propertyId, dataTypeStr, isFederatedAttr) = action;

		// The database is read only when a value is missing. For example, an update that sets
		// is_federated but not data_type keeps its own is_federated and takes data_type from the
		// stored record.
		if (dataTypeStr is null || isFederatedAttr is null)
		{
			var (dataTypeFromDB, isFederatedFromDB) = _actionProcessor.Process(new GetDataTypeIsFederatedFromDb(itemType, propertyId!));
			dataTypeStr ??= dataTypeFromDB;
			isFederatedAttr ??= isFederatedFromDB;
		}
		return (DataTypesConverter.StringToInnDataTypes(dataTypeStr), isFederatedAttr);
	}
}
