/*
 * Defines the property value format fault. ServerExceptionFactory formats its message from all the
 * failed item's properties and its type, and keeps the item details and the inner exception.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PropertyValueFormatException : InnovatorServerException
	{
		internal PropertyValueFormatException(string faultString, FailedItemDetails failedItem, Exception innerException)
			: base(new XmlQualifiedName("Server.PropertyValueFormatException", "SOAP-ENV"), faultString, failedItem, innerException)
		{
		}

		public PropertyValueFormatException()
		{
		}

		public PropertyValueFormatException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PropertyValueFormatException(string message)
			: base(message)
		{
		}
	}
}
