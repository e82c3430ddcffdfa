/*
 * After a Property is updated, compares the pre-update copy queued in request state by
 * PropertyOnBeforeAddAndUpdate with the update request. It keeps file-container data in step by
 * registering, unregistering or renaming locator rows of the source ItemType when File-item status
 * or the name changes. Properties on special ItemTypes are left alone. Each call pops one queued
 * original, so the before handler must have queued one for every update.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Files;

namespace Aras.Server.Core;

internal class PropertyOnAfterUpdate : IInternalMethod
{
  private readonly IContextState _requestState;
  private readonly IDatabase _database;
  private readonly IErrorLookup _errorLookup;
  private readonly IFileContainerItems _fileContainerItems;
  private readonly IFileContainerLocator _fileContainerLocator;
  private readonly IPropertyValidator _propertyValidator;

  public PropertyOnAfterUpdate(
    IContextState requestState,
    IDatabase database,
    IErrorLookup errorLookup,
    IFileContainerItems fileContainerItems,
    IFileContainerLocator fileContainerLocator,
    IPropertyValidator propertyValidator)
  {
     _requestState = requestState;
    _database = database;
    _errorLookup = errorLookup;
    _fileContainerItems = fileContainerItems;
    _fileContainerLocator = fileContainerLocator;
    _propertyValidator = propertyValidator;
  }

  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    // Originals are taken last-in, first-out, matching the order the before handler appends them;
    // the key is dropped once the list empties.
    var originalItems = (List<XmlElement>)this._requestState["originalItems"];
    var originalItem = originalItems.Last();
    originalItems.Remove(originalItem);
    if (originalItems.Count == 0)
    {
      this._requestState.Remove("originalItems");
    }

    var requestItem = Soap.GetNotNullRequestItem(inDom, this._errorLookup);

    var originalSourceId = XmlItem.GetItemProperty(originalItem, "source_id");

    if (CommonFileMethods.SpecialItemTypes.ContainsValue(originalSourceId))
    {
      return;
    }

    var dataType = XmlItem.GetItemProperty(originalItem, "data_type");
    var requestDataType = XmlItem.GetItemProperty(requestItem, "data_type");
    // This check compares "item" case-insensitively, while the File tests below compare
    // case-sensitively.
    if (string.Equals(requestDataType, "item", StringComparison.OrdinalIgnoreCase))
    {
      this._propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(
        BaseXml.GetNodeElement(requestItem, "data_source"),
        BaseXml.GetNodeElement(requestItem, "source_id"));
    }
    var dataSource = XmlItem.GetItemProperty(originalItem, "data_source");
    var requestDataSource = XmlItem.GetItemProperty(requestItem, "data_source");

    // Despite the names, the first flag is computed from the request values and the second from
    // the stored original values.
    var wasItemOfTypeFile = string.Equals(requestDataType, "item", StringComparison.Ordinal) &&
      string.Equals(requestDataSource, CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal);
    var isItemOfTypeFile = string.Equals(dataType, "item", StringComparison.Ordinal) &&
      string.Equals(dataSource, CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal);

    var originalPropertyName = XmlItem.GetItemProperty(originalItem, "name");
    var newPropertyName = XmlItem.GetItemProperty(requestItem, "name");

    // If the request is a File item but the original was not, the ItemType is registered. If the
    // original was a File item but the request is not, the ItemType is unregistered and locators
    // are cleaned up under the original name.
    if (wasItemOfTypeFile && !isItemOfTypeFile)
    {
      _fileContainerItems.AddItemTypeToFileContainerItemsIfNeeded(originalSourceId);
    }
    else if (!wasItemOfTypeFile && isItemOfTypeFile)
    {
      _fileContainerItems.RemoveItemTypeFromFileContainerItemsIfNeeded(originalSourceId);
      _fileContainerLocator.CheckAndDeleteUnusedFileContainerLocators(originalSourceId, originalPropertyName);
    }

    // When both sides are File items, only a rename needs work: locator rows move to the new
    // property name.
    if (wasItemOfTypeFile && isItemOfTypeFile && !string.Equals(newPropertyName, originalPropertyName, StringComparison.Ordinal))
    {
      UpdateFileContainerLocatorForProperty(originalSourceId, originalPropertyName, newPropertyName);
    }
  }

  /// <summary>
  /// Renames locator rows in place with a parameterized update. With oldPropertyName "doc" and
  /// newPropertyName "drawing", rows for this ItemType whose CONTAINER_PROPERTY_NAME is "doc"
  /// become "drawing"; rows of other ItemTypes are untouched.
  /// </summary>
  private void UpdateFileContainerLocatorForProperty(string itemTypeId, string oldPropertyName, string newPropertyName)
  {
    var parameters = new InnovatorDBCommandParameterCollection()
    {
      { "@newPropertyName", InnovatorDataType.string_, newPropertyName },
      { "@containerTypeId", InnovatorDataType.item_, itemTypeId },
      { "@containerPropertyName", InnovatorDataType.string_, oldPropertyName }
    };

    string updateSql = " UPDATE " + this._database.InnDatabase.GetTableName("FileContainerLocator") + " SET CONTAINER_PROPERTY_NAME = @newPropertyName WHERE CONTAINER_TYPE_ID = @containerTypeId AND CONTAINER_PROPERTY_NAME = @containerPropertyName";
    this._database.InnDatabase.ExecuteSQL(updateSql, parameters);
  }
}
