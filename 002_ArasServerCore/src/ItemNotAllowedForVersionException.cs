/*
 * Defines the fault for an item that a version operation does not allow. Only the message
 * constructor attaches the SOAP fault code; the other two defer to the base class.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
  public class ItemNotAllowedForVersionException : InnovatorServerException
  {
    public ItemNotAllowedForVersionException(string faultMessage)
      : base(new XmlQualifiedName("Server.ItemNotAllowedForVersionException", "SOAP-ENV"), faultMessage)
    {
    }

    public ItemNotAllowedForVersionException()
    {
    }

    public ItemNotAllowedForVersionException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
