/*
 * Runs before relationship rows are deleted: it reads their source_id and related_id and stores in
 * request state a map from each source_id to the item types of its related ids, for the
 * after-delete step. The key is the deleted ids joined by commas, which the after-delete step
 * rebuilds to find the map. The relationship type is resolved from the request item's type name,
 * or from typeId when type is empty, and its instance table is queried by the deleted ids.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreeToItemTypeBeforeDelete : IInternalMethod
  {
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly IContextState _requestState;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;

    public XTreeToItemTypeBeforeDelete(
      ICacheItemType cacheItemType,
      ICacheRelationshipType cacheRelationshipType,
      IContextState requestState,
      IDatabase database,
      IErrorLookup errorLookup)
    {
      _cacheItemType = cacheItemType;
      _cacheRelationshipType = cacheRelationshipType;
      _requestState = requestState;
      _database = database;
      _errorLookup = errorLookup;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      var argsData = (OnBeforeDeleteEventArgs)eventData;
      XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

      CriteriaForRelationshipType criteria = CriteriaForRelationshipType.Name;
      string itemTypeName = itemNode.GetAttribute("type");
      if (string.IsNullOrEmpty(itemTypeName))
      {
        criteria = CriteriaForRelationshipType.ItemTypeId;
        itemTypeName = itemNode.GetAttribute("typeId");
      }

      RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(criteria, itemTypeName);
      var itemCriteria = new ItemCriteria(_errorLookup, "id", argsData.IdList.ToList());
      var parameters = new InnovatorDBCommandParameterCollection(itemCriteria);
      string query = string.Format(CultureInfo.InvariantCulture, "SELECT source_id, related_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName(relTypeInfo.InstanceData), itemCriteria.SqlClause);
      var instanceDataInfo = new Dictionary<string, List<ItemTypeInfo>>();
      using (InnovatorDataSet res = _database.InnDatabase.ExecuteSelectCommand(query, parameters))
      {
        // When none of the ids is found in the table, NotSupportedException is raised and nothing
        // is stored.
        if (res.Eof)
        {
          throw new NotSupportedException();
        }

        while (!res.Eof)
        {
          string itemId = (string)res["source_id"];
          string treeId = (string)res["related_id"];
          // Rows with a null related_id are skipped; each other related id is resolved to its item
          // type through the cache by id.
          if (treeId != null)
          {
            // Keyed by source_id, keeping every row, so two deleted links of one source both
            // reach the after-delete handler.
            if (!instanceDataInfo.TryGetValue(itemId, out var relatedItemTypes))
              instanceDataInfo[itemId] = relatedItemTypes = new List<ItemTypeInfo>();
            relatedItemTypes.Add(_cacheItemType.GetItemType(CriteriaType.Id, treeId));
          }

          res.MoveNext();
        }
      }

      // For example, deleting links a and b that share source s, with related types T1 and T2,
      // stores {s: [T1, T2]} under "a,b".
      _requestState.Add(string.Join(",", argsData.IdList), instanceDataInfo);
    }
  }
}
