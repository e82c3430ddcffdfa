/*
 * Defines the invalid isolation level fault. Only the one-argument constructor attaches the
 * Server.InvalidIsolationLevelException SOAP fault code; the other two pass straight to the base
 * class.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
	public sealed class InvalidIsolationLevelException : InnovatorServerException
  {
        public InvalidIsolationLevelException(string faultMessage)
            : base(new XmlQualifiedName("Server.InvalidIsolationLevelException", "SOAP-ENV"), faultMessage)
        {
        }

        public InvalidIsolationLevelException()
        {
        }

        public InvalidIsolationLevelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
  }
}
