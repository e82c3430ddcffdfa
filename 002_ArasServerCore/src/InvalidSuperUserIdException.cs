/*
 * Defines the invalid super user ID fault. The message constructor attaches a SOAP fault code
 * whose "ID" suffix is capitalized differently from the class name.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
  public class InvalidSuperUserIdException : InnovatorServerException
  {
    public InvalidSuperUserIdException(string faultMessage)
      : base(new XmlQualifiedName("Server.InvalidSuperUserIDException", "SOAP-ENV"), faultMessage)
    {
    }

    public InvalidSuperUserIdException()
    {
    }

    public InvalidSuperUserIdException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
