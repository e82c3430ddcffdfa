/*
 * Before an ItemType is deleted, reads its implementation_type, name and instance_data from the
 * database and copies them onto the request item. The request then carries these values even when
 * the client sent only the id. Requests whose type is not ItemType are only logged.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal class ItemTypeOnBeforeDeletePolymorphic(IGetItem getItem, IErrorLookup errorLookup, ILogger<ItemTypeOnBeforeDeletePolymorphic> logger) : IInternalMethod
{
  private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
  {
    var notNullRequestItem = Soap.GetNotNullRequestItem(inDom, errorLookup);
    if (!string.Equals(notNullRequestItem.GetAttribute("type"), MethodConstants.ItemTypeItemType, System.StringComparison.Ordinal))
    {
      logger.LogDebug("inDom:ERROR: {@inDom}", inDom);
      return;
    }

    var xmlDocument = BaseXml.CreateNewXMLDocument("<Item type='" + MethodConstants.ItemTypeItemType + "' select='implementation_type,name,instance_data' />");
    xmlDocument.DocumentElement.SetAttribute("id", notNullRequestItem.GetAttribute("id"));
    // The read result goes into outDom; a fault there is logged and stops the copy.
    getItem.GetItem(xmlDocument, outDom);

    if (Soap.HasAnyFault(outDom))
    {
      logger.LogDebug("error: {@outDom}", outDom);
      return;
    }

    var notNullResponseItem = Soap.GetNotNullResponseItem(outDom, errorLookup);
    
    logger.LogDebug("tmpitem: {@tmpItem}", notNullResponseItem);

    var strArray = new[]{ "implementation_type",  "name",  "instance_data"};

    foreach (var str in strArray)
    {
      XmlItem.SetItemProperty(notNullRequestItem, str, BaseXml.GetNodeElement(notNullResponseItem, str));
    }
  }

  void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData) => IInternalMethod_Main(inDom, outDom);
}
