/*
 * Before a polymorphic ItemType is added, sets is_versionable to "1" when the request omits it. It
 * rejects is_relationship "1" with a general server fault, except for one fixed ItemType id
 * compared case-insensitively. Requests for any other implementation type pass untouched.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal class ItemTypeOnBeforeAddPolymorphic(
  IErrorLookup errorLookup,
  ILogger<ItemTypeOnBeforeAddPolymorphic> logger) : IInternalMethod
{
  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    var notNullRequestItem = Soap.GetNotNullRequestItem(inDom, errorLookup);
    var nodeElement1 = BaseXml.GetNodeElement(notNullRequestItem, "implementation_type");

    if (!string.Equals(nodeElement1, "polymorphic", StringComparison.Ordinal))
      return;

    // Only a missing element gets the default; an explicit "0" is kept.
    if (BaseXml.GetNodeElement(notNullRequestItem, "is_versionable") == null)
      XmlItem.SetItemProperty(notNullRequestItem, "is_versionable", "1");
    
    var nodeElement2 = BaseXml.GetNodeElement(notNullRequestItem, "is_relationship");
    if (nodeElement2 != null && string.Equals(nodeElement2, "1", StringComparison.Ordinal) &&
        !string.Equals(notNullRequestItem.GetAttribute("id"), "930ACA5CE9AC49708F730EEDFE9AB885", StringComparison.OrdinalIgnoreCase))
      Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup("itemtype_onbeforesetisrelationship_polymorphic"));
    logger.LogDebug("inDom: {@inDom}", inDom);
  }
}
