/*
 * Groups five lock faults: cannot be locked, already locked, locked by someone else, locked, and
 * not locked. Each has an internal constructor that pairs a message with item details under its
 * own SOAP fault code, plus the usual public constructors. Four of them, all except
 * ItemCannotBeLockedException, have a Create factory. That factory looks up text by resource name
 * and passes the failed item along as the details.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  /// <summary>
  /// Has no factory, so callers must build the message themselves and then use the internal
  /// constructor.
  /// </summary>
  public sealed class ItemCannotBeLockedException : InnovatorServerException
  {
    internal ItemCannotBeLockedException(string faultString, IExceptionDetail failedItem)
      : base(new XmlQualifiedName("Server.ItemCannotBeLockedException", "SOAP-ENV"), faultString, failedItem)
    {
    }

    public ItemCannotBeLockedException()
    {
    }

    public ItemCannotBeLockedException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemCannotBeLockedException(string message)
      : base(message)
    {
    }
  }

  public sealed class ItemIsAlreadyLockedException : InnovatorServerException
  {
    /// <summary>
    /// The failed item's type is the only format argument, and the same details object becomes the
    /// exception's item details.
    /// </summary>
    internal static ItemIsAlreadyLockedException Create(IErrorLookup errLookup, FailedItemDetails failedItemDetails)
    {
        return new ItemIsAlreadyLockedException(errLookup.Lookup("Aras.Server.Core.ItemIsAlreadyLockedException", failedItemDetails.Type), failedItemDetails);
    }
    internal ItemIsAlreadyLockedException(string faultString, IExceptionDetail failedItem)
      : base(new XmlQualifiedName("Server.ItemIsAlreadyLockedException", "SOAP-ENV"), faultString, failedItem)
    {
    }

    public ItemIsAlreadyLockedException()
    {
    }

    public ItemIsAlreadyLockedException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemIsAlreadyLockedException(string message)
      : base(message)
    {
    }
  }

  public sealed class ItemIsLockedBySomeoneElseException : InnovatorServerException
  {
    /// <summary>
    /// Unlike the sibling factories, this message names the item type's label, the item's name and
    /// the user holding the lock, rather than the failed item's type.
    /// </summary>
    internal static ItemIsLockedBySomeoneElseException Create(IErrorLookup errLookup, FailedItemDetails failedItemDetails, ItemTypeInfo itemType, string itemName, string lockedByUser)
    {
        // Takes the first non-empty value among the plural label, the label and the name. For
        // example, LabelPlural "" and Label "Document" give "Document"; when both labels are
        // empty, Name is used.
        string itemTypeLabel = string.IsNullOrEmpty(itemType.LabelPlural) ? string.IsNullOrEmpty(itemType.Label) ? itemType.Name : itemType.Label : itemType.LabelPlural;
        return new ItemIsLockedBySomeoneElseException(errLookup.Lookup("Aras.Server.Core.ItemIsLockedBySomeoneElseException", itemTypeLabel, itemName, lockedByUser), failedItemDetails);
    }
    internal ItemIsLockedBySomeoneElseException(string faultString, IExceptionDetail failedItem)
      : base(new XmlQualifiedName("Server.ItemIsLockedBySomeoneElseException", "SOAP-ENV"), faultString, failedItem)
    {
    }

    public ItemIsLockedBySomeoneElseException()
    {
    }

    public ItemIsLockedBySomeoneElseException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemIsLockedBySomeoneElseException(string message)
      : base(message)
    {
    }
  }

  public sealed class ItemIsLockedException : InnovatorServerException
  {
      /// <summary>
      /// Follows the same pattern as ItemIsAlreadyLockedException.Create, with its own resource
      /// name.
      /// </summary>
      internal static ItemIsLockedException Create(IErrorLookup errLookup, FailedItemDetails failedItemDetails)
    {
        return new ItemIsLockedException(errLookup.Lookup("Aras.Server.Core.ItemIsLockedException", failedItemDetails.Type), failedItemDetails);
    }

    internal ItemIsLockedException(string faultString, IExceptionDetail failedItem)
      : base(new XmlQualifiedName("Server.ItemIsLockedException", "SOAP-ENV"), faultString, failedItem)
    {
    }

    public ItemIsLockedException()
    {
    }

    public ItemIsLockedException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemIsLockedException(string message)
      : base(message)
    {
    }
  }

  public sealed class ItemIsNotLockedException : InnovatorServerException
  {
    /// <summary>
    /// Follows the same pattern as the other lock factories: the type is the format argument and
    /// the failed item becomes the details.
    /// </summary>
    internal static ItemIsNotLockedException Create(IErrorLookup errLookup, FailedItemDetails failedItemDetails)
    {
        return new ItemIsNotLockedException(errLookup.Lookup("Aras.Server.Core.ItemIsNotLockedException", failedItemDetails.Type), failedItemDetails);
    }

      internal ItemIsNotLockedException(string faultString, IExceptionDetail failedItem)
      : base(new XmlQualifiedName("Server.ItemIsNotLockedException", "SOAP-ENV"), faultString, failedItem)
    {
    }

    public ItemIsNotLockedException()
    {
    }

    public ItemIsNotLockedException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemIsNotLockedException(string message)
      : base(message)
    {
    }
  }
}
