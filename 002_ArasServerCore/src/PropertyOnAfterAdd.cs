/*
 * After a Property is added, registers the Property's source ItemType with the file-container
 * service. This happens only when the Property is an item property whose data_source is the File
 * entry of SpecialItemTypes and whose source_id is not one of the special ItemTypes. Nothing is
 * written to outDom.
 */
namespace Aras.Server.Core;

using System.Xml;
using Abstractions.Internal;
using Aras.Server.Core.Files;

internal class PropertyOnAfterAdd : IInternalMethod
{
  private readonly IErrorLookup _errorLookup;
  private readonly IFileContainerItems _fileContainerItems;
  public PropertyOnAfterAdd(IErrorLookup errorLookup, IFileContainerItems fileContainerItems)
  {
    _errorLookup = errorLookup;
    _fileContainerItems = fileContainerItems;
  }

  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var requestItem = Soap.GetNotNullRequestItem(
      inDom,
      _errorLookup);

    var dataType = XmlItem.GetItemProperty(requestItem, "data_type");
    var dataSource = XmlItem.GetItemProperty(requestItem, "data_source");
    var sourceId = XmlItem.GetItemProperty(requestItem, "source_id");

    // All three tests are case-sensitive, so a data_type of "Item" skips registration.
    if (string.Equals(dataType, "item", StringComparison.Ordinal) &&
      string.Equals(dataSource, CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal) &&
      !CommonFileMethods.SpecialItemTypes.ContainsValue(sourceId))
    {
      _fileContainerItems.AddItemTypeToFileContainerItemsIfNeeded(sourceId);
    }
  }
}
