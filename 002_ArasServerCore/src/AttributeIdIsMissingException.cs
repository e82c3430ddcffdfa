/*
 * Server fault for a missing attribute id. It carries a SOAP-ENV qualified code only when built
 * from a fault message; the parameterless and wrapping constructors rely on the base class alone.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for AttributeIdIsMissingException.
	/// </summary>

	public class AttributeIdIsMissingException: InnovatorServerException
	{
		public AttributeIdIsMissingException(string faultMessage): base(new XmlQualifiedName("Server.AttributeIdIsMissingException", "SOAP-ENV"), faultMessage) {}
		public AttributeIdIsMissingException() {}
		public AttributeIdIsMissingException(string message, Exception innerException):base(message, innerException){}
	}
}
