/*
 * Runs before xClassificationTree_ItemType relationships are updated and rejects any change of
 * related_id. It loads the current related_id of each updated row. When the request item carries a
 * related_id, it throws an ArgumentException with a localized message if any updated row currently
 * points to a different one.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreeToItemTypeBeforeUpdate : IInternalMethod
  {
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;

    public XTreeToItemTypeBeforeUpdate(
      IDatabase database,
      IErrorLookup errorLookup)
    {
      _database = database;
      _errorLookup = errorLookup;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      var argsData = (OnBeforeUpdateEventArgs)eventData;
      XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      var itemCriteria = new ItemCriteria(_errorLookup, "id", argsData.IdList.ToList());
      var parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
      string query = string.Format(CultureInfo.InvariantCulture, "SELECT id, source_id, related_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName("xClassificationTree_ItemType"), itemCriteria.SqlClause);
      var relshipIdAndRelatedId = new Dictionary<string, string>();
      using (InnovatorDataSet res = _database.InnDatabase.ExecuteSelectCommand(query, parameters))
      {
        // When no updated id matches a row at all, NotSupportedException is raised.
        if (res.Eof)
        {
          throw new NotSupportedException();
        }

        while (!res.Eof)
        {
          string relshipId = (string)res["id"];
          string relatedId = (string)res["related_id"];
          if (relatedId != null)
          {
            relshipIdAndRelatedId[relshipId] = relatedId;
          }

          res.MoveNext();
        }
      }

      string relateIdFromInDom = XmlItem.GetItemProperty(itemNode, "related_id");
      // An empty related_id in the request skips the check, as when only other properties change.
      // With related_id X, rows already at X pass and a row at Y throws.
      if (argsData.IdList.Any(id => !string.IsNullOrEmpty(relateIdFromInDom) && relshipIdAndRelatedId[id] != relateIdFromInDom))
      {
        throw new ArgumentException(_errorLookup.Lookup("xTreeValidation_RelatedItemType"));
      }
    }
  }
}
