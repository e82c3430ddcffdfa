using Aras.IOM;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
#if NETFRAMEWORK || NETCOREAPP2_0_OR_GREATER || NETSTANDARD2_1_OR_GREATER
using Microsoft.Data.SqlClient;
#else
using System.Data.SqlClient;
#endif
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EnterpriseSearch
{
  internal class EnterpriseSearchBeforeDelete : IInternalMethod
  {
    private readonly ICacheEnterpriseSearch _cacheEnterpriseSearch;
    private readonly ICacheItemType _cacheItemType;
    private readonly IContextState _requestState;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;
    private readonly IServerConnection _serverConnection;
    private Innovator _innovator;
    private IInnovatorDatabase _innovatorDatabase;
    private IndexedConfigurationList _existingConfigurations;
    private ItemTypeInfo _currentItemTypeInfo;
    private XmlElement _itemNd;
    private const string ItemsToDeleteKey = "itemsToDelete";

    public EnterpriseSearchBeforeDelete(ICacheEnterpriseSearch cacheEnterpriseSearch, ICacheItemType cacheItemType, IContextState requestState, IDatabase database, IErrorLookup errorLookup, IServerConnection serverConnection)
    {
      _cacheEnterpriseSearch = cacheEnterpriseSearch;
      _cacheItemType = cacheItemType;
      _requestState = requestState;
      _database = database;
      _errorLookup = errorLookup;
      _serverConnection = serverConnection;
    }

    private List<Item> GetItemsToExecute()
    {
      List<Item> itemsToExecute = new List<Item>();

      foreach (IndexedConfiguration indexedConfiguration in _existingConfigurations)
      {
        //if deleting root item type
        if (indexedConfiguration.RootType.Id == _currentItemTypeInfo.Id)
        {
          DeleteRootIndexedType(itemsToExecute, indexedConfiguration);
          continue;
        }

        DeleteIntermediateIndexedTypes(itemsToExecute, indexedConfiguration);
      }

      return itemsToExecute;
    }

    /// <summary>
    /// Delete not root types and root item types
    /// </summary>
    private void DeleteRootIndexedType(List<Item> itemsToExecute, IndexedConfiguration indexedConfiguration)
    {
      AddItemsToDelete(itemsToExecute, indexedConfiguration.RootConfiguration, "Delete", false);

      IEnumerable<ItemTypeConfiguration> otherIndexedTypes = indexedConfiguration.AllIndexedConfigurations.Where(indexedType => indexedType.DiscoveryPath.Members.Any() && indexedType.DiscoveryPath.Members[0].ToIndexedProperty != "id").ToList();
      foreach (ItemTypeConfiguration itemTypeConfiguration in otherIndexedTypes)
      {
        string operationType = itemTypeConfiguration.IndexedType.IsRelationship && !itemTypeConfiguration.IsRoot ? "Delete" : "Delete Root";
        //search all indexed types
        AddItemsToDelete(itemsToExecute, itemTypeConfiguration, operationType, false);
      }
    }

    /// <summary>
    /// Delete not root types only
    /// </summary>
    private void DeleteIntermediateIndexedTypes(List<Item> itemsToExecute, IndexedConfiguration indexedConfiguration)
    {
      //search types that contains current item type only
      IEnumerable<ItemTypeConfiguration> otherIndexedTypes = indexedConfiguration.AllIndexedConfigurations.Where(indexedType => indexedType.DiscoveryPath.Members.Any(m => m.ItemType.Id == _currentItemTypeInfo.Id)).ToList();
      foreach (ItemTypeConfiguration itemTypeConfiguration in otherIndexedTypes)
      {
        string operationType = itemTypeConfiguration.IndexedType.IsRelationship && !itemTypeConfiguration.IsRoot ? "Delete" : "Delete Root";
        AddItemsToDelete(itemsToExecute, itemTypeConfiguration, operationType, true);
      }
    }

    private void AddItemsToDelete(List<Item> itemsToExecute, ItemTypeConfiguration itemTypeConfiguration, string operationType, bool checkOnDependency)
    {
      var itemCriteria = GetItemCriteria(GetTableAlias(itemTypeConfiguration, _currentItemTypeInfo), _itemNd);

      IInnovatorDatabase db = _database.InnDatabase;
      StringBuilder sql = itemTypeConfiguration.DiscoveryPath.GetItemsQuery(db, itemCriteria, null, null);
      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection(itemCriteria);
      IInnovatorDataSet rs = db.ExecuteSelectCommand(sql.ToString(), parms);

      while (!rs.Eof)
      {
        var fileType = GetFileType(itemTypeConfiguration, rs);
        string rootId = (string)rs["root_id"];
        string indexedId = (string)rs["indexed_id"];
        var rootItemName = itemTypeConfiguration.IndexedConfiguration.RootType.Name;

        //if indexed item is deleted then skip check on relationship item
        if (checkOnDependency && !IsRootItemDeleted(rootItemName, rootId))
        {
          bool isVersioned = itemTypeConfiguration.IndexedConfiguration.RootType.IsVersionable;
          //trying find any not deleted items
          bool isItemDependent = CheckOnItemDependency(itemTypeConfiguration, rootId, indexedId, itemCriteria);
          if (!isItemDependent || isVersioned)
          {
            rs.MoveNext();
            continue;
          }
        }

        CreateIndexedQueueItem(itemsToExecute, itemTypeConfiguration, rootId, indexedId, operationType, fileType);

        rs.MoveNext();
      }
    }

    private void SetDeletedObjectToRequest(string itemTypeName, string itemId)
    {
      if (_requestState[ItemsToDeleteKey] == null)
      {
        _requestState[ItemsToDeleteKey] = new List<EsDeletedObject>();
      }

      var deletedObjectList = (List<EsDeletedObject>)_requestState[ItemsToDeleteKey];
      deletedObjectList.Add(new EsDeletedObject() { ItemTypeName = itemTypeName, ItemId = itemId });
      _requestState[ItemsToDeleteKey] = deletedObjectList;
    }

    private bool IsRootItemDeleted(string itemTypeName, string itemId)
    {
      return
        _requestState[ItemsToDeleteKey] != null && ((List<EsDeletedObject>)_requestState[ItemsToDeleteKey]).Any(x => x.ItemId == itemId && x.ItemTypeName == itemTypeName);
    }

    private bool CheckOnItemDependency(ItemTypeConfiguration itemTypeConfiguration, string rootId, string indexedId, ItemCriteria itemCriteria)
    {
      StringBuilder sql = itemTypeConfiguration.DiscoveryPath.GetTrackingRelationshipIdsQuery(_innovatorDatabase, _currentItemTypeInfo, itemCriteria);
      InnovatorDBCommandParameterCollection parms = new InnovatorDBCommandParameterCollection(itemCriteria)
      {
        {"@rootId", InnovatorDataType.item_, rootId},
        {"@indexedId", InnovatorDataType.item_, indexedId}
      };

      List<string> rootIds = new List<string>();

      IInnovatorDataSet rs = _innovatorDatabase.ExecuteSelectCommand(sql.ToString(), parms);
      if (!rs.Eof)
      {
        rootIds.Add((string)rs["root_id"]);
        rs.MoveNext();
      }

      return rootIds.Count == 0;
    }

    private static string GetFileType(ItemTypeConfiguration itemTypeConfiguration, IInnovatorDataSet rs)
    {
      string fileType = null;
      if (itemTypeConfiguration.DiscoveryPath.IndexedType.Name == "File")
      {
        fileType = rs.GetValue<string>("file_type");
      }

      return fileType;
    }

    private void CreateIndexedQueueItem(List<Item> itemsToExecute, ItemTypeConfiguration itemTypeConfiguration, string rootId, string indexedId, string operationType, string fileType)
    {
      itemsToExecute.Add(EsConstants.CreateIndexedQueueItem(_innovator, itemTypeConfiguration, rootId, indexedId, operationType, fileType));

      if (operationType == "Delete")
      {
        var rootItemName = itemTypeConfiguration.IndexedConfiguration.RootType.Name;
        SetDeletedObjectToRequest(rootItemName, rootId);
      }
    }

    public ItemCriteria GetItemCriteria(string tableName, XmlElement itemNd)
    {
      return new ItemCriteria(_errorLookup, $"{tableName}.[ID]", itemNd);
    }

    public static string GetTableAlias(ItemTypeConfiguration itemTypeConfiguration, ItemTypeInfo currentItemType)
    {
      return
        itemTypeConfiguration
          .DiscoveryPath.Members.LastOrDefault(m => m.ItemType.Id == currentItemType.Id)
          ?.TableAlias
        ?? ParsedDiscoveryPath.IndexedTableAlias;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      _innovator = new Innovator(_serverConnection);
      _innovatorDatabase = _database.InnDatabase;
      _existingConfigurations = _cacheEnterpriseSearch.GetIndexedConfigurations();
      _itemNd = Soap.GetNotNullRequestItem(inDom, _errorLookup);

      var deleteItem = _innovator.newItem();
      deleteItem.node = _itemNd;

      string itemTypeName = deleteItem.getType();
      _currentItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);

      var crit = this.GetItemCriteria(_innovatorDatabase.GetTableName(_currentItemTypeInfo), _itemNd);
      _requestState[crit.SqlClause] = GetItemsToExecute();
    }

    internal class EsDeletedObject
    {
      public string ItemTypeName { get; set; }
      public string ItemId { get; set; }
    }
  }
}
