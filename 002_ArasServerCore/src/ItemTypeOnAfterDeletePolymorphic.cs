/*
 * Cleans up after a polymorphic ItemType is deleted. It looks up the List item named like the
 * ItemType, unlocks it if it is locked, deletes it, and then drops the database view named by
 * instance_data. An ItemType of any other implementation_type returns before any work is done.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

/// <summary>
///   After an ItemType with implementation_type 'polymorphic' is deleted, deletes the
///   backing view and the companion List item.
/// </summary>
internal class ItemTypeOnAfterDeletePolymorphic : IInternalMethod
{
  private readonly IDatabase _database;
  private readonly IDelete _deleteItem;
  private readonly IErrorLookup _errorLookup;
  private readonly IGetItem _getItem;
  private readonly ILockUnlock _lockUnlock;
  private readonly ILogger<ItemTypeOnAfterDeletePolymorphic> _logger;

  public ItemTypeOnAfterDeletePolymorphic(
    IDatabase database,
    IDelete deleteItem,
    IErrorLookup errorLookup,
    IGetItem getItem,
    ILockUnlock lockUnlock, 
    ILogger<ItemTypeOnAfterDeletePolymorphic> logger)
  {
    _database = database;
    _deleteItem = deleteItem;
    _errorLookup = errorLookup;
    _getItem = getItem;
    _lockUnlock = lockUnlock;
    _logger = logger;
  }
  
  /// <inheritdoc />
  void IInternalMethod.Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var node = Soap.GetNotNullRequestItem(inDom, _errorLookup);

    // The comparison is ordinal, so only the exact lowercase "polymorphic" continues.
    if (!string.Equals(BaseXml.GetNodeElement(node, "implementation_type"), "polymorphic", StringComparison.Ordinal))
    {
      return;
    }
    _logger.LogDebug("inDom: {@inDom}", inDom);
    
    var itemTypeName = BaseXml.GetNodeElement(node, "name");
    // The instance_data value is used as the view name that is dropped at the end.
    var viewName = BaseXml.GetNodeElement(node, "instance_data");
    
    // Get ID of List item that will be deleted
    var listLookupDom = BaseXml.CreateNewXMLDocument(
      "<Item type='List' select='locked_by_id'>" +
      "<name>" + SecurityElement.Escape(itemTypeName) + "</name>" +
      "<Relationships/>" +
      "</Item>");
    var listGetResultDom = BaseXml.CreateNewXMLDocument();
    _getItem.GetItem(listLookupDom, listGetResultDom);

    // A fault with a nonzero code is copied into outDom and the method returns, so the view is not
    // dropped in that case.
    if (Soap.HasNonZeroFault(listGetResultDom))
    {
      BaseXml.CopyXmlDocument(outDom, listGetResultDom);
      return;
    }

    // The List item is read, unlocked and deleted only when HasZeroFault is false. When it is
    // true, the code skips straight to dropping the view.
    if (!Soap.HasZeroFault(listGetResultDom))
    {
      var listNodeInDom = Soap.GetNotNullResponseItem(listGetResultDom, _errorLookup);
      var listIdNode = listNodeInDom.GetAttribute("id");
      // A non-empty locked_by_id means the List is held by a lock, so it is unlocked before
      // DeleteItem runs.
      if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(listNodeInDom, "locked_by_id")))
      {
        // Unlock List item if it is locked
        var listItemIdList = new List<string> { listIdNode };
        _lockUnlock.UnlockItems(null, listItemIdList, null, null);
      }

      // Remove List item
      _deleteItem.DeleteItem("List", new[] { listNodeInDom.GetAttribute("id") });
    }

    // Remove view from DB and innovator
    _database.InnDatabase.DropView(viewName);
  }
}
