/*
 * Defines the fault for a property value that is invalid for a classification. The internal
 * constructor's SOAP fault code drops the Exception suffix, and ServerExceptionFactory fills the
 * message from all the failed item's properties.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PropertyValue4ClassificationIsInvalidException : InnovatorServerException
	{
		internal PropertyValue4ClassificationIsInvalidException(string faultString, IExceptionDetail failedItem)
			: base(new XmlQualifiedName("Server.PropertyValue4ClassificationIsInvalid", "SOAP-ENV"), faultString, failedItem)
		{
		}

		public PropertyValue4ClassificationIsInvalidException()
		{
		}

		public PropertyValue4ClassificationIsInvalidException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PropertyValue4ClassificationIsInvalidException(string message)
			: base(message)
		{
		}
	}
}
