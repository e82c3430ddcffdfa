/*
 * After Properties are deleted, takes the batch of Property nodes that PropertyOnBeforeDelete
 * stored in request state. For each File-typed item property on a non-special ItemType, it
 * unregisters the ItemType as a file container and cleans up locators for that property. This
 * relies on PropertyOnBeforeDelete having run first in the same request.
 */
namespace Aras.Server.Core;

using System.Xml;
using Abstractions.Internal;
using Aras.Server.Core.Files;

internal class PropertyOnAfterDelete : IInternalMethod
{
  private readonly ICacheItemType _cacheItemType;
  private readonly IContextState _requestState;
  private readonly IFileContainerItems _fileContainerItems;
  private readonly IFileContainerLocator _fileContainerLocator;

  public PropertyOnAfterDelete(ICacheItemType cacheItemType, IContextState requestState, IFileContainerItems fileContainerItems, IFileContainerLocator fileContainerLocator)
  {
    _cacheItemType = cacheItemType;
    _requestState = requestState;
    _fileContainerItems = fileContainerItems;
    _fileContainerLocator = fileContainerLocator;
  }

  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    var alreadyProcessedIds = new List<string>();

    // Batches are taken last-in, first-out, and the key is removed once its list is emptied so no
    // empty list stays in request state.
    var deletedPropertiesList = (List<XmlNodeList>)this._requestState["deletedPropertiesList"];
    var deletedPropertiesSubList = deletedPropertiesList.Last();
    deletedPropertiesList.Remove(deletedPropertiesSubList);
    if (deletedPropertiesList.Count == 0)
    {
      this._requestState.Remove("deletedPropertiesList");
    }

    foreach (XmlElement deletedPropertyNode in deletedPropertiesSubList)
    {
      var dataSource = XmlItem.GetItemProperty(deletedPropertyNode, "data_source");
      var dataType = XmlItem.GetItemProperty(deletedPropertyNode, "data_type");
      var sourceId = XmlItem.GetItemProperty(deletedPropertyNode, "source_id");
      var deletedPropertyName = XmlItem.GetItemProperty(deletedPropertyNode, "name");

      // All file-container work is skipped when no ItemType named FileContainerLocator can be
      // found in the cache.
      if (string.Equals(dataType, "item", StringComparison.Ordinal) &&
        string.Equals(dataSource, CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal) &&
        !CommonFileMethods.SpecialItemTypes.ContainsValue(sourceId) &&
        this._cacheItemType.TryGetItemType(CriteriaType.Name, "FileContainerLocator") != null)
      {
        // Unregistration runs once per ItemType but locator cleanup runs once per property. For
        // example, deleting two File properties from ItemType A gives one removal call for A and
        // two cleanup calls, one per property name.
        if (!alreadyProcessedIds.Contains(sourceId))
        {
          this._fileContainerItems.RemoveItemTypeFromFileContainerItemsIfNeeded(sourceId);
          alreadyProcessedIds.Add(sourceId);
        }

        this._fileContainerLocator.CheckAndDeleteUnusedFileContainerLocators(sourceId, deletedPropertyName);
      }
    }
  }
}
