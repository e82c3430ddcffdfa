/*
 * Server fault for a cryptographic failure, distinct from the framework type of the same name.
 * Only the fault-message constructor attaches a SOAP-ENV qualified code.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for CryptographicException.
	/// </summary>

	public class CryptographicException: InnovatorServerException
	{
		public CryptographicException(string faultMessage): base(new XmlQualifiedName("Server.CryptographicException", "SOAP-ENV"), faultMessage) {}
		public CryptographicException(string message, Exception exception):base(message, exception){}
		public CryptographicException() {}
	}
}
