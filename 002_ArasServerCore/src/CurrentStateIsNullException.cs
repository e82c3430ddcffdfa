/*
 * Server fault for a null current state. The fault-message constructor sets a SOAP-ENV qualified
 * code from the literal shown; the other two rely on the base.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for CurrentStateIsNullException.
	/// </summary>
	public class CurrentStateIsNullException : InnovatorServerException
	{
		public CurrentStateIsNullException(string faultMessage): base(new XmlQualifiedName("Server.CurrentStateIsNullException.vb", "SOAP-ENV"), faultMessage) {}
		public CurrentStateIsNullException(string message, Exception exception):base(message, exception){}
		public CurrentStateIsNullException() {}
	}
}
