/*
 * Defines the uniqueness violation fault. ServerExceptionFactory builds its message from the
 * item's label or type plus all its properties, and keeps the failed item details and the inner
 * exception.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PropertiesAreNotUniqueException : InnovatorServerException
	{
		internal PropertiesAreNotUniqueException(string faultString, FailedItemDetails failedItem, Exception innerException)
			: base(new XmlQualifiedName("Server.PropertiesAreNotUniqueException", "SOAP-ENV"), faultString, failedItem, innerException)
		{
		}

		public PropertiesAreNotUniqueException()
		{
		}

		public PropertiesAreNotUniqueException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PropertiesAreNotUniqueException(string message)
			: base(message)
		{
		}
	}
}
