/*
 * Runs after a tree-to-item-type link is added: it reads the request item's related_id property
 * and passes it as the tree id to IXProperties.XTreeToItemTypeAfterAdd.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreeToItemTypeAfterAdd : IInternalMethod
  {
    private readonly IErrorLookup _errorLookup;
    private readonly IXProperties _xProperties;

    public XTreeToItemTypeAfterAdd(
      IErrorLookup errorLookup,
      IXProperties xProperties)
    {
      _errorLookup = errorLookup;
      _xProperties = xProperties;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      string xTreeId = XmlItem.GetItemProperty(itemNode, "related_id");
      _xProperties.XTreeToItemTypeAfterAdd(xTreeId);
    }
  }
}
