using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  /// <summary>
  /// After an update, this keeps file locators in step with the values of the File-typed
  /// properties.
  /// </summary>
  internal class FileContainerItemsOnAfterUpdate : IInternalMethod
  {
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;
    private readonly IFileContainerLocator _fileContainerLocator;

    private List<string> _orphanedFileIds;

    private List<string> _fileIdsWithContainer;

    public FileContainerItemsOnAfterUpdate(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase database, IErrorLookup errorLookup, IFileContainerLocator fileContainerLocator)
    {
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _database = database;
      _errorLookup = errorLookup;
      _fileContainerLocator = fileContainerLocator;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      // The lists are reset on every call because the handler instance keeps them as fields.
      _orphanedFileIds = new List<string>();
      _fileIdsWithContainer = new List<string>();
      var updateItemData = (OnAfterUpdateEventArgs)eventData;
      ItemTypeInfo itemTypeInfo= _cacheItemType.GetItemType(CriteriaType.Id, updateItemData.TypeId);
      var propertiesOfTypeFile = itemTypeInfo.GetPropertiesOfTypeFile(_cacheProperties).Select(prop=>prop.Name).ToList();
      var quotedPropertiesOfTypeFile = propertiesOfTypeFile.Select(propName=>_database.InnDatabase.QuoteName(propName));
      // A SystemFileContainer with no file properties gets no locators.
      if(string.Equals(itemTypeInfo.Name,"SystemFileContainer",StringComparison.Ordinal)
        && propertiesOfTypeFile.Count == 0 ) //no file properties means it is not a File and we should not add file locator for it.
      {
        return;
      }
      string[] updatedItemIds = updateItemData.NewItemsIds.ToArray();
      var containerLocators = _fileContainerLocator.GetByContainer(updatedItemIds).GroupBy(x => x.ContainerId);
      var itemCriteria = new ItemCriteria(_errorLookup, "id", updatedItemIds);
      var innDatabase = _database.InnDatabase;
      // With no file properties the select list ends in a trailing comma ("SELECT id,  FROM ...").
      string updateQuery = " SELECT id, " + string.Join(",", quotedPropertiesOfTypeFile) + " FROM " + innDatabase.GetTableName(itemTypeInfo) + " WHERE " + itemCriteria.SqlClause;
      Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet itemToUpdate = innDatabase.ExecuteSelectCommand(updateQuery, new InnovatorDBCommandParameterCollection(itemCriteria));
      while(!itemToUpdate.Eof)
      {
        string newItemId = (string)itemToUpdate["id"];
        // A linear search over the groups for each row. Matching is ordinal on the container id.
        var currentItemContainerLocator = containerLocators.FirstOrDefault(fileContainerLocator => fileContainerLocator.Key == newItemId);
        if (currentItemContainerLocator == null)
        {
          //item does not have container locator yet there is a chance that it has file ids in its file properties
          //so lets create locator for all property of File type
          foreach (string propName in propertiesOfTypeFile)
          {
            string propertyFileId =
              (string)itemToUpdate[propName];
            CreateFileLocatorForItemPropertyIfNeeded(itemTypeInfo.Id, newItemId, propName, propertyFileId);
          }
        }
        else
        {
          // ToDictionary throws if one property has two locators for the same item.
          Dictionary<string, string> existingContainerPropToFileIdMap = currentItemContainerLocator.ToDictionary(
            fileContainerLocator => fileContainerLocator.ContainerPropertyName,
            x => x.FileId);
          //if fileSelect is Edit we should delete old locator if we don't have match. Restore we have the same file id. and we will not touch anything
          foreach (string propName in propertiesOfTypeFile)
          {
            var newFileId = (string)itemToUpdate[propName];
            if (!existingContainerPropToFileIdMap.ContainsKey(propName)) //if we have new empty property add record in locator or new non empty property
            {
              CreateFileLocatorForItemPropertyIfNeeded(itemTypeInfo.Id, newItemId, propName, newFileId);
            }
            else if(!string.Equals(newFileId,existingContainerPropToFileIdMap[propName],StringComparison.Ordinal)) //we should delete an old file from container as it is changed on edit
            {
              // When a property value changes, the old locator is removed and its file is queued
              // as orphaned. Clearing a value to empty only orphans the old file.
              _fileContainerLocator.DeleteFileContainerLocator($"container_type_id='{itemTypeInfo.Id}' AND container_id='{newItemId}' AND container_property_name='{propName}' AND file_id = '{existingContainerPropToFileIdMap[propName]}'");
              _orphanedFileIds.Add(existingContainerPropToFileIdMap[propName]);
              CreateFileLocatorForItemPropertyIfNeeded(itemTypeInfo.Id, newItemId, propName, newFileId);

            }
          }
        }

        itemToUpdate.MoveNext();
      }

      // Orphans are handled before files that gained a container. A file moved between properties
      // appears in both lists and ends up owned.
      if (_orphanedFileIds.Count > 0)
      {
        _fileContainerLocator.DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer(_orphanedFileIds);
      }
      if (_fileIdsWithContainer.Count > 0)
      {
        _fileContainerLocator.RemoveFilesFromOrphanedAndGlobalFilesContainers(_fileIdsWithContainer);
      }
    }
    
    /// <summary>
    /// An empty or null file id creates no locator.
    /// </summary>
    private void CreateFileLocatorForItemPropertyIfNeeded(string itemTypeId, string itemId, string propertyName, string fileId)
    {
      if (!string.IsNullOrEmpty(fileId))
      {
        _fileContainerLocator.CreateFileContainerLocator(itemTypeId, itemId, propertyName, fileId);
        _fileIdsWithContainer.Add(fileId);
      }
    }
  }
}
