/*
 * Defines the pattern mismatch fault. The internal constructor carries the message, the failed
 * item details and an inner exception under the Server.PatternMismatchException SOAP fault code;
 * the public constructors pass through to the base class.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public class PatternMismatchException : InnovatorServerException
	{
		internal PatternMismatchException(string faultString, FailedItemDetails failedItem, Exception innerException)
			: base(new XmlQualifiedName("Server.PatternMismatchException", "SOAP-ENV"), faultString, failedItem, innerException)
		{
		}

		public PatternMismatchException()
		{
		}

		public PatternMismatchException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public PatternMismatchException(string message)
			: base(message)
		{
		}
	}
}
