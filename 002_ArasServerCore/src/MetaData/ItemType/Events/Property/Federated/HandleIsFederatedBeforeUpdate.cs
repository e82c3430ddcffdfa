/*
 * Before a property update, reconciles is_federated with the data type. When the request touches
 * data_type or is_federated, the other value is filled from stored data, the pair is validated
 * together, and the resolved is_federated is written back onto the item.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using static Aras.Server.Core.MetaData.ItemType.Events.Property.XmlHelper;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property.Federated;

#nullable enable

internal sealed record HandleIsFederatedBeforeUpdate(ItemTypeInfo ItemType, XmlElement Item) : IAction;

internal sealed class HandleIsFederatedBeforeUpdateHandler : IActionHandler<HandleIsFederatedBeforeUpdate>
{
	private readonly IActionProcessor _actionProcessor;
	private readonly IPropertyValidator _propertyValidator;

	public HandleIsFederatedBeforeUpdateHandler(
		IActionProcessor actionProcessor,
		IPropertyValidator propertyValidator)
	{
		_actionProcessor = actionProcessor;
		_propertyValidator = propertyValidator;
	}

	public void Invoke(HandleIsFederatedBeforeUpdate action)
	{
		var (itemType, item) = action;

		var isFederatedAttr = BaseXml.GetNodeElement(item, "is_federated");
		var dataTypeName = GetDataTypeName(item);
		// An update that changes neither value skips the database read and the validation
		// entirely.
		if (dataTypeName != null || isFederatedAttr != null)
		{
			var propertyId = BaseXml.GetNodeElement(item, "id");
			var (dataType, actualIsFederated) = _actionProcessor.Process(new ActualizeDataTypeAndIsFederated(itemType, propertyId, dataTypeName, isFederatedAttr));
			_propertyValidator.ValidateIsFederatedProperty(actualIsFederated, dataType);
			// Writing the resolved value back puts is_federated on the item even when the request
			// changed only data_type.
			XmlItem.SetItemProperty(item, "is_federated", actualIsFederated);
		}
	}
}
