/*
 * Before a polymorphic ItemType is updated, rejects setting is_relationship to "1" with a general
 * server fault, unless the item has one fixed id compared case-insensitively. This is the same
 * check as on add, without the is_versionable default.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal class ItemTypeOnBeforeUpdatePolymorphic(
  IErrorLookup errorLookup,
  ILogger<ItemTypeOnBeforeUpdatePolymorphic> logger) : IInternalMethod
{
  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    var notNullRequestItem = Soap.GetNotNullRequestItem(inDom, errorLookup);
    
    var nodeElement1 = BaseXml.GetNodeElement(notNullRequestItem, "implementation_type");
    // An update that does not carry implementation_type is not checked, even for a polymorphic
    // ItemType.
    if (!string.Equals(nodeElement1, ("polymorphic"), StringComparison.Ordinal))
      return;
    
    var nodeElement2 = BaseXml.GetNodeElement(notNullRequestItem, "is_relationship");
    
    if (nodeElement2 != null &&
        string.Equals(nodeElement2, "1", StringComparison.Ordinal) &&
        !string.Equals(notNullRequestItem.GetAttribute("id"), "930ACA5CE9AC49708F730EEDFE9AB885", StringComparison.OrdinalIgnoreCase))
      Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup("itemtype_onbeforesetisrelationship_polymorphic"));
    
    logger.LogDebug("inDom: {@inDom}", inDom);
  }
}
