/*
 * Server fault for ambiguous criteria. Only the single-string constructor attaches a SOAP-ENV
 * qualified fault code; the other constructors defer entirely to the base exception.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	/// <summary>
	/// Summary description for AmbiguousCriteriaException.
	/// </summary>

	public class AmbiguousCriteriaException : InnovatorServerException
	{
		public AmbiguousCriteriaException(string faultMessage): base(new XmlQualifiedName("Server.AmbiguousCriteriaException", "SOAP-ENV"), faultMessage) {}
		public AmbiguousCriteriaException() { }
        public AmbiguousCriteriaException(string message, Exception innerException) : base(message, innerException) { }
	}
}
