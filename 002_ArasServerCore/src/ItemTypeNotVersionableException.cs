/*
 * Defines the non-versionable item type fault. Only the message constructor attaches the
 * Server.ItemTypeNotVersionableException SOAP fault code.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
  public sealed class ItemTypeNotVersionableException : InnovatorServerException
  {
    public ItemTypeNotVersionableException(string faultMessage)
      : base(new XmlQualifiedName("Server.ItemTypeNotVersionableException", "SOAP-ENV"), faultMessage)
    {
    }

    public ItemTypeNotVersionableException()
    {
    }

    public ItemTypeNotVersionableException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
