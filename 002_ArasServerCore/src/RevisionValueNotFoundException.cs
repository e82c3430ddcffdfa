/*
 * Defines the missing revision value fault. Only the message constructor attaches the
 * Server.RevisionValueNotFoundException SOAP fault code.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
  public class RevisionValueNotFoundException : InnovatorServerException
  {
    public RevisionValueNotFoundException(string faultMessage)
      : base(new XmlQualifiedName("Server.RevisionValueNotFoundException", "SOAP-ENV"), faultMessage)
    {
    }

    public RevisionValueNotFoundException()
    {
    }

    public RevisionValueNotFoundException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
