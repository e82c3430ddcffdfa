/*
 * Builds the fault for an ItemType lookup that matched nothing. Create picks the resource by
 * whether the search used an ID or a name. It substitutes a fixed English text when the missing
 * type is UserMessage, and it attaches item details only when a context element is given.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  public sealed class ItemTypeNotFoundException : InnovatorServerException
  {
    private ItemTypeNotFoundException(string faultString, IExceptionDetail itemDetails)
      : base(new XmlQualifiedName("Server.ItemTypeNotFoundException", "SOAP-ENV"), faultString, itemDetails)
    {
    }

    public ItemTypeNotFoundException()
    {
    }

    public ItemTypeNotFoundException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public ItemTypeNotFoundException(string message)
      : base(message)
    {
    }

    internal static ItemTypeNotFoundException Create(IErrorLookup errLookup, CriteriaType criteriaType, string criteriaValue, System.Xml.XmlElement contextItem)
    {
      string resourceName;
      switch (criteriaType)
      {
        case CriteriaType.Id:
          resourceName = "Aras.Server.Core.ItemTypeNotFoundException.IdAsCriteria";
          break;
        case CriteriaType.Name:
          resourceName = "Aras.Server.Core.ItemTypeNotFoundException.NameAsCriteria";
          break;
        default:
          // Any criteria kind other than Id or Name is rejected before the message is built.
          throw new ArgumentOutOfRangeException("criteriaType");
      }
      string problemText;
      // This is an ordinal, case-sensitive match. A name lookup for "UserMessage" bypasses
      // errLookup, while "usermessage" or an ID lookup still goes through it.
      if (criteriaType == CriteriaType.Name && string.Equals(criteriaValue, "UserMessage", StringComparison.Ordinal))
      {
        problemText = "Failed to get the UserMessage ItemType.";
      }
      else
      {
        problemText = errLookup.Lookup(resourceName, criteriaValue);
      }
      // Stays null when contextItem is null, so no item details are built in that case.
      FailedItemDetails details = null;
      if (contextItem != null)
      {
        details = new FailedItemDetails(contextItem);
      }

      return new ItemTypeNotFoundException(problemText, details);
    }
  }
}
