/*
 * Defines the item-not-found fault. The internal Create factory looks up text by resource name
 * using the failed item's type, then wraps it with the item details under the
 * Server.ItemNotFoundException fault code.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  public sealed class ItemNotFoundException : InnovatorServerException
  {
    internal ItemNotFoundException(string faultString, FailedItemDetails failedItem, Exception innerException)
      : base(new XmlQualifiedName("Server.ItemNotFoundException", "SOAP-ENV"), faultString, failedItem, innerException)
    {
    }

    public ItemNotFoundException()
    {
    }

    public ItemNotFoundException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemNotFoundException(string message)
      : base(message)
    {
    }

    internal static ItemNotFoundException Create(IErrorLookup errLookup, FailedItemDetails failedItemDetails)
    {
        // The item's type is the only format argument, and no inner exception is attached.
        return new ItemNotFoundException(errLookup.Lookup("Aras.Server.Core.ItemNotFoundException", failedItemDetails.Type), failedItemDetails, null);
    }
  }
}
