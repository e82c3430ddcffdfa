/*
 * Runs after items of one item type are added: it looks up that type in the item type cache by the
 * event's type id. It then has the file manager create file container locators for all added item
 * ids in one call.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileContainerItemsOnAfterAdd : IInternalMethod
  {
    private readonly ICacheItemType _cacheItemType;
    private readonly IFileManager _fileManager;

    public FileContainerItemsOnAfterAdd(ICacheItemType cacheItemType, IFileManager fileManager)
    {
      _cacheItemType = cacheItemType;
      _fileManager = fileManager;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var addedItemsData = (OnAfterAddEventArgs)eventData;
      
      ItemTypeInfo itemTypeInfo = _cacheItemType.GetItemType(
        CriteriaType.Id,
        addedItemsData.TypeId);

      string[] addedItemsIds = addedItemsData.IdList.ToArray();

      _fileManager.AddFileContainerLocators(itemTypeInfo, addedItemsIds);
    }
  }
}
