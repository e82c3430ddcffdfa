/*
 * Answers which ItemType uses a given Form. It reads the required id of the request item and
 * queries the View relationship type, with a permission check, for rows whose related_id equals
 * that id. It then returns an ItemType element whose id comes from the source_id read.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GetItemTypeByFormID")]
  internal sealed class GetItemTypeByFormIDSoapAction : IActionHandler
  {
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly ICacheItemType _cacheItemType;

    public GetItemTypeByFormIDSoapAction(
      IErrorLookup errorLookup,
      IGetItem getItem,
      ICacheItemType cacheItemType)
    {
      _errorLookup = errorLookup;
      _getItem = getItem;
      _cacheItemType = cacheItemType;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      XmlElement inRequestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

      // An empty or missing id is rejected here before any database query.
      string id = XmlItem.GetNotEmptyId(inRequestItem, _errorLookup);
      ItemTypeInfo relationshipTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "View");
      IInnovatorDataSet source = _getItem.GetItemInfoFromDatabaseWithPermissionsCheck(
        relationshipTypeInfo,
        new string[] { "source_id" },
        new ItemCriteria(_errorLookup, "related_id", id));

      var returnNode = Soap.MakeBordersImplementation(outDom).AppendChild(outDom.CreateElement("Item")) as XmlElement;
      returnNode.SetAttribute("type", "ItemType");
      // GetValue<string>(0) supplies the id, and only one Item element is written, whatever the
      // query returned.
      returnNode.SetAttribute("id", source.GetValue<string>(0));
    }
  }
}
