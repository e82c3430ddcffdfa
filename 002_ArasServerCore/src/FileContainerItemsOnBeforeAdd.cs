/*
 * Runs before an item is added and checks that each File property holding a plain id points to a
 * File that a get request can return without a fault. The item type is resolved from the request
 * item and its File-typed property names are listed. CheckFileProperties gathers the ids and sends
 * one File get for all of them. A fault in that response is rethrown as an
 * InnovatorServerException, which stops the add.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileContainerItemsOnBeforeAdd : IInternalMethod
  {
    private readonly ICacheItemType _cacheItemType; 
    private readonly ICacheProperties _cacheProperties;
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;

    public FileContainerItemsOnBeforeAdd(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IErrorLookup errorLookup, IGetItem getItem)
    {
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _errorLookup = errorLookup;
      _getItem = getItem;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var itemTypeInfo = _cacheItemType.GetItemType(Soap.GetNotNullRequestItem(inDom, _errorLookup));

      var fileProperties = itemTypeInfo.GetPropertiesOfTypeFile(_cacheProperties).Select(prop => prop.Name).ToList();
      // When the item type has no File properties, no check is made and no get request is sent.
      if (fileProperties.Count > 0)
      {
        CheckFileProperties(Soap.GetNotNullRequestItem(inDom, _errorLookup), fileProperties);
      }
    }

    private void CheckFileProperties(XmlNode item, IList<string> propertiesToCheck)
    {
      var idsForCheck = new List<string>();
      foreach (var propertyName in propertiesToCheck)
      {
        // A property that holds a nested Item whose action is not skip is not a plain id, so it is
        // left out. Only properties without such a child have their text read as an id.
        var itemProps = item.SelectNodes(propertyName + "/Item[not(@action='skip')]");
        if ((itemProps.Count > 0 ? itemProps[0] : null) == null)
        {
          string id = XmlItem.GetItemProperty(item, propertyName);
          if (!string.IsNullOrEmpty(id))
          {
            idsForCheck.Add(id);
          }
        }
      }

      // All gathered ids go into one idlist. For example, two File properties set to a and b give
      // idlist "a,b", and only id is selected.
      if (idsForCheck.Any())
      {
        var getItemDom = BaseXml.CreateNewXMLDocument();
        XmlElement getItemNode = getItemDom.CreateElement("Item");
        getItemNode.SetAttribute("type", "File");
        getItemNode.SetAttribute("action", "get");
        getItemNode.SetAttribute("idlist", string.Join(",", idsForCheck));
        getItemNode.SetAttribute("select", "id");
        getItemDom.AppendChild(getItemNode);

        var outDom = BaseXml.CreateNewXMLDocument();
        _getItem.GetItem(getItemDom, outDom);
        if (Soap.HasAnyFault(outDom))
        {
          throw new InnovatorServerException(outDom);
        }
      }
    }
  }
}
