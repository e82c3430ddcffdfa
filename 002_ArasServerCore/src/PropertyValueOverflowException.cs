/*
 * Defines the property value overflow fault. ServerExceptionFactory formats its message from all
 * the failed item's properties and its type, and keeps both the item details and the inner
 * exception.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PropertyValueOverflowException : InnovatorServerException
	{
		internal PropertyValueOverflowException(string faultString, FailedItemDetails failedItem, Exception innerException)
			: base(new XmlQualifiedName("Server.PropertyValueOverflowException", "SOAP-ENV"), faultString, failedItem, innerException)
		{
		}

		public PropertyValueOverflowException()
		{
		}

		public PropertyValueOverflowException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PropertyValueOverflowException(string message)
			: base(message)
		{
		}
	}
}
