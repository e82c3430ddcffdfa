/*
 * Runs after a copy and groups the copy results by item type, making one locator call per distinct
 * type.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileContainerItemsOnAfterCopy : IInternalMethod
  {
    private readonly IFileManager _fileManager;

    public FileContainerItemsOnAfterCopy(IFileManager fileManager)
    {
      _fileManager = fileManager;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var copyItemsData = (OnAfterCopyEventArgs)eventData;
      // For example, five copies spread over two item types produce two AddFileContainerLocators
      // calls, each given the new ids of its own type's copies.
      var itemsGroupedByItemType = copyItemsData.CopyResults.Values.GroupBy(item => item.ItemType);
      foreach (var itemTypesGroup in itemsGroupedByItemType)
      {
        ItemTypeInfo itemTypeInfo = itemTypesGroup.Key;
        string[] newIds = itemTypesGroup.Select(item => item.NewId).ToArray();
        _fileManager.AddFileContainerLocators(itemTypeInfo, newIds);
      }
    }
  }
}
