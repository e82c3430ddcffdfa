/*
 * Runs the before-add checks for a new property item in a fixed order: the default before-add
 * event, then data type resolution, the is_federated check, name normalisation, and rules tied to
 * the item and global_version data types. A failed check writes its message into the error DOM and
 * returns, so later steps run only for items that passed the earlier ones. The item is changed in
 * place: is_federated is set again, the name is lower-cased, and stored length may be filled in.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using Aras.Server.Core.MetaData.ItemType.Events.Property.DataType;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

#nullable enable

internal sealed class ExecutePropertyBeforeAddEventHandler : IActionHandler<ExecutePropertyBeforeAddEvent>
{
	private readonly IActionProcessor _actionProcessor;
	private readonly IPropertyValidator _propertyValidator;
	private readonly IErrorLookup _errorLookup;

	public ExecutePropertyBeforeAddEventHandler(IActionProcessor actionProcessor, IPropertyValidator propertyValidator, IErrorLookup errorLookup)
	{
		_actionProcessor = actionProcessor;
		_propertyValidator = propertyValidator;
		_errorLookup = errorLookup;
	}

	public void Invoke(ExecutePropertyBeforeAddEvent action)
	{
		var item = action.Item;
		var errorDom = action.ErrorDom;

		_actionProcessor.Process(new ExecuteDefaultBeforeAddEvent(errorDom));

		var dataType = _actionProcessor.Process(new GetDataType(item));

		var isFederatedAttr = BaseXml.GetNodeElement(item, "is_federated");
		_propertyValidator.ValidateIsFederatedProperty(isFederatedAttr, dataType);
		if (isFederatedAttr is not null)
		{
			XmlItem.SetItemProperty(item, "is_federated", isFederatedAttr);
		}

		// A mixed-case name such as "Global_Version" becomes "global_version". A missing name
		// becomes an empty string, which still goes to the validator.
		string propertyName = BaseXml.GetNodeElement(item, "name")?.ToLowerInvariant() ?? string.Empty;
		if (!_propertyValidator.IsPropertyNameValid(propertyName))
		{
			string msg = _errorLookup.Lookup("BeforePropertyAdd_PropNameInvalid", propertyName);
			Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, msg);
			return;
		}
		XmlItem.SetItemProperty(item, "name", propertyName);

		switch (dataType)
		{
			// Item-typed properties may not set keyed_name_order; any non-empty value is rejected.
			case InnovatorDataType.item_:
				string keyedNameOrder = BaseXml.GetNodeElement(item, "keyed_name_order");
				if (!string.IsNullOrEmpty(keyedNameOrder))
				{
					string msg = _errorLookup.Lookup("Property_FieldRestricted", "Keyed Name Order", propertyName, "MD5");
					Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, msg);
					return;
				}
				break;
			case InnovatorDataType.global_version_:
				// The name was lower-cased above, so this upper-case comparison accepts only the
				// name global_version.
				if (string.IsNullOrEmpty(propertyName) || propertyName.ToUpperInvariant() != "GLOBAL_VERSION")
				{
					string msg = _errorLookup.Lookup("Property_InvalidName_GlobalVersion");
					Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, msg);
					return;
				}
				// A global_version property is always stored as read-only.
				XmlItem.SetItemProperty(item, "readonly", "1");
				break;
		}

		var storedLength = BaseXml.GetNodeElement(item, "stored_length");
		// The resolved data type decides whether a stored length is applied.
		item.SetPropertyStoredLengthIfNeed(dataType, storedLength);
	}
}
