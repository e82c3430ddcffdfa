/*
 * Turns a property item's data_type text into an InnovatorDataType. It does this by first
 * dispatching ValidateDataType through the action processor, so the string is checked before it is
 * converted.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property.DataType;

#nullable enable

internal sealed record GetDataType(XmlElement Item) : IAction<InnovatorDataType>;

internal sealed class GetDataTypeHandler : IActionHandler<GetDataType, InnovatorDataType>
{
	private readonly IActionProcessor _actionProcessor;

	public GetDataTypeHandler(IActionProcessor _actionProcessor)
	{
		this._actionProcessor = _actionProcessor;
	}

	public InnovatorDataType Invoke(GetDataType action)
	{
		var item = action.Item;
		// Going through the processor reuses the shared validation step instead of reading the
		// element directly.
		var dataTypeStr = _actionProcessor.Process(new ValidateDataType(item));
		var dataType = DataTypesConverter.StringToInnDataTypes(dataTypeStr);
		return dataType;
	}
}
