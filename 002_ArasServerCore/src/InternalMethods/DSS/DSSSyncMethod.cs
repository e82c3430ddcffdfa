/*
 * Base for internal methods that first check the item types in a request and then do their own
 * work. Main rejects the request before ExecuteMethod runs if any item with this method's action
 * is of a listed type. The rejection writes a SOAP fault into outDom and throws with that
 * document.
 */
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.DSS
{
	internal abstract class DssSyncMethod : IInternalMethod
	{
		#region IInternalMethod Members
		private readonly INotSupportedItemTypesValidator _notSupportedItemTypesValidator;
		private readonly ICacheItemType _cacheItemType;

		protected abstract string MethodName { get; }
		protected Abstractions.Internal.IErrorLookup ErrorLookup { get; }

		protected DssSyncMethod(Abstractions.Internal.IErrorLookup errorLookup, ICacheItemType cacheItemType, INotSupportedItemTypesValidator notSupportedItemTypesValidator)
		{
			ErrorLookup = errorLookup;
			_cacheItemType = cacheItemType;
			_notSupportedItemTypesValidator = notSupportedItemTypesValidator;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			ValidateNotSupportedItemTypes(inDom, outDom);
			ExecuteMethod(inDom, outDom, eventData);
		}
		#endregion

		/// <summary>
		/// Only items whose action equals MethodName are checked. Each item's type is looked up
		/// through the item type cache to get its name.
		/// </summary>
		private void ValidateNotSupportedItemTypes(XmlDocument inDom, XmlDocument outDom)
		{
			var itemTypeNames = XmlItem.GetItemsWithAction(inDom, MethodName)
				.Select(item => _cacheItemType.GetItemType(item).Name)
				.ToList();

			var validationResult = _notSupportedItemTypesValidator.Validate(itemTypeNames);

			if (!validationResult.IsValid)
			{
				// The error text comes from the "DSS_NotSupportedItemType" lookup, filled with the
				// rejected names joined by commas.
				string message = ErrorLookup.Lookup("DSS_NotSupportedItemType", string.Join(", ", validationResult.NotSupportedItemTypes));
				Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
				throw new InnovatorServerException(outDom);
			}
		}

		protected abstract void ExecuteMethod(XmlDocument inDom, XmlDocument outDom, object eventData);
	}
}
