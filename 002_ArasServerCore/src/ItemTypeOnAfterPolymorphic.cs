/*
 * Runs after a polymorphic ItemType is saved and rebuilds what backs it. Main first uses SQL to
 * confirm that the ItemType's IMPLEMENTATION_TYPE is polymorphic. It then, in order, keeps a List
 * of its member ItemTypes, recreates a UNION ALL view over the members' instance tables, and
 * attaches seven polymorphic_item_ server events. Each step reads the saved ItemType again with
 * one level of relationships and writes faults into outDom. Main checks outDom after the list and
 * view steps, so a fault there stops the rest. Members are the ItemTypes related through Morphae
 * relationships.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.InternalMethods.Polymorphic;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal class ItemTypeOnAfterPolymorphic(
  IAddItem addItem,
  IApplyItem applyItem,
  ICache cache,
  ICacheItemType cacheItemType,
  IDatabase database,
  IErrorLookup errorLookup,
  IFileContainerItems fileContainerItems,
  IGetItem getItem,
  II18NHelper i18NHelper,
  ILockUnlock lockUnlock,
  ILogger<ItemTypeOnAfterPolymorphic> logger,
  IPermissions permissions,
  ITokenProtectedFunctions tokenProtectedFunctions) : IInternalMethod
{
  private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
  {
    var notEmptyId = XmlItem.GetNotEmptyId(Soap.GetNotNullRequestItem(inDom, errorLookup), errorLookup);
    var sql = " SELECT [ID]  FROM " + database.InnDatabase.GetTableName("ItemType") + " WHERE [ID] = @id AND [IMPLEMENTATION_TYPE] = @polymorphic";
    var parameters = new InnovatorDBCommandParameterCollection()
    {
      {
        "@id",
        InnovatorDataType.item_,
        notEmptyId
      },
      {
        "@polymorphic",
        InnovatorDataType.string_,
        "polymorphic"
      }
    };
    // No row means the ItemType is not polymorphic, so nothing is built and outDom is left as it
    // is.
    if (database.InnDatabase.ExecuteSelectCommand(sql, parameters).Eof)
      return;

    create_polyitem_list(inDom, outDom);

    if (Soap.HasAnyFault(outDom))
      return;

    create_polyitem_view(inDom, outDom);

    if (Soap.HasAnyFault(outDom))
      return;

    create_polyitem_events(inDom, outDom);

    fileContainerItems.RemoveItemTypeFromFileContainerItems([notEmptyId]);
  }

  /// <summary>
  /// Explicit interface entry point; eventData is ignored.
  /// </summary>
  void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData) =>
    IInternalMethod_Main(inDom, outDom);

  /// <summary>
  /// Keeps a List named after the ItemType whose Values are the member ItemType ids. If the
  /// itemtype property's data source points at a List under another name, that List is renamed
  /// first, the property is repointed and the view named from the old name is dropped. It then
  /// compares the wanted Values with the existing List, marks each one add, edit or delete, and
  /// applies the whole List in one request.
  /// </summary>
  private void create_polyitem_list(XmlDocument inDom, XmlDocument outDom)
  {
    var id = Soap.GetNotNullRequestItem(inDom, errorLookup).GetAttribute("id");

    var contextXmlDocument = BaseXml.CreateNewXMLDocument();

    var xmlDocument = BaseXml.CreateNewXMLDocument();

    contextXmlDocument.LoadXml("<Item type='ItemType' action='get' levels='1'><id>" + id + "</id></Item>");
    applyItem.ApplyItem(contextXmlDocument, xmlDocument);
    var itemTypeElement = Soap.GetNotNullRequestItem(xmlDocument, errorLookup);

    // The cached name is the ItemType's current name and becomes the List name.
    var name = cacheItemType.GetItemType(CriteriaType.Id, id).Name;
    var xmlNode = itemTypeElement.SelectSingleNode("Relationships/Item[@type='Property' and name='itemtype']");
    
    if (xmlNode != null)
    {
      var keyedName = xmlNode.SelectSingleNode("data_source").Attributes["keyed_name"].InnerText;
      
      // A mismatch means the List still carries an earlier name, e.g. List "Doc" while the
      // ItemType is now "Document", so the List is renamed to match.
      if (!string.Equals(keyedName, name, StringComparison.Ordinal))
      {
        var contextXmlDocument2 = BaseXml.CreateNewXMLDocument();
        var xmlDocument1 = BaseXml.CreateNewXMLDocument();
        contextXmlDocument2.LoadXml("<Item type='List' levels='1'><name>" + keyedName + "</name><Relationships/></Item>");
        getItem.GetItem(contextXmlDocument2, xmlDocument1);
        var xmlElement2 = Soap.GetNotNullResponseItem(xmlDocument1, errorLookup);
        
        xmlElement2.SetAttribute("action", "update");
        xmlElement2.SelectSingleNode("name").InnerText = name;
        
        // A locked List is unlocked first so LockItem below starts from an unlocked item.
        if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(xmlElement2, "locked_by_id")))
        {
          lockUnlock.UnlockItem(xmlDocument1, outDom, null);
          if (Soap.HasAnyFault(outDom))
            return;
        }

        lockUnlock.LockItem(xmlDocument1, outDom);
        if (Soap.HasAnyFault(outDom))
          return;
        applyItem.ApplyItem(xmlDocument1, outDom);
        if (Soap.HasAnyFault(outDom))
          return;
        ((XmlElement) xmlNode.SelectSingleNode("data_source")).SetAttribute("keyed_name", name);
        itemTypeElement.SetAttribute("action", "update");
        applyItem.ApplyItem(xmlDocument, outDom);
        if (Soap.HasAnyFault(outDom))
          return;
        // Drops the database view whose name is generated from the old name.
        var tableName = database.GenerateTableName(keyedName);
        database.InnDatabase.DropView(tableName);
      }
    }
    
    var xmlNodeList = itemTypeElement.SelectNodes("Relationships/Item[@type='Morphae']/related_id/Item");
    
    var contextXmlDocument1_ = BaseXml.CreateNewXMLDocument();
    var xmlDocument1_ = BaseXml.CreateNewXMLDocument();
    
    contextXmlDocument1_.LoadXml("<Item type='List' levels='1'><name>" + name + "</name><Relationships/></Item>");
    getItem.GetItem(contextXmlDocument1_, xmlDocument1_);
    
    // A non-zero fault is an error and is copied out; a zero fault is treated below as "no List
    // with this name".
    if (Soap.HasNonZeroFault(xmlDocument1_))
    {
      BaseXml.CopyXmlDocument(outDom, xmlDocument1_);
      return;
    }
    
    var notNullRequestItem1 = Soap.GetNotNullRequestItem(contextXmlDocument1_, errorLookup);
    XmlElement xmlElement3;
    // No List yet, so the request creates it and every member Value becomes an add.
    if (Soap.HasZeroFault(xmlDocument1_))
    {
      xmlElement3 = null;
      notNullRequestItem1.SetAttribute("action", "create");
    }
    else
    {
      // An existing List is edited by id, and its Value relationships are kept for matching below.
      xmlElement3 = Soap.GetNotNullResponseItem(xmlDocument1_, errorLookup);

      notNullRequestItem1.SetAttribute("id", xmlElement3.GetAttribute("id"));
      notNullRequestItem1.SetAttribute("action", "edit");
      
      if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(xmlElement3, "locked_by_id")))
      {
        lockUnlock.UnlockItem(contextXmlDocument1_, outDom, null);
        if (Soap.HasAnyFault(outDom))
          return;
      }
    }
    
    var notNullRequestItem2 = (XmlElement) notNullRequestItem1.SelectSingleNode("Relationships");
    
    // Example: member id X with an empty label and name "Part" gives a Value with value X and
    // label "Part", action add, or edit with the existing Value's id if the List already holds
    // value X.
    foreach (XmlElement xmlElement5 in xmlNodeList)
    {
      var attribute = xmlElement5.GetAttribute("id");
      // Drops the cached member ItemType so the label and name read next are current.
      cache.ClearCachedItemById(MethodConstants.ItemTypeItemType, attribute);
      var itemType = cacheItemType.GetItemType(CriteriaType.Id, attribute);
      var element = contextXmlDocument1_.CreateElement("Item");
      notNullRequestItem2.AppendChild(element);
      element.SetAttribute("type", "Value");
      XmlItem.SetItemProperty(element, "value", attribute);
      
      var label = itemType.Label;
      if (string.IsNullOrEmpty(label))
        label = itemType.Name;
      
      XmlItem.SetItemProperty(element, "label", label);
      var path = "Relationships/Item[@type='Value'][value='" + attribute + "']";
      XmlElement xmlElement6 = null;
      if (xmlElement3 != null)
        xmlElement6 = (XmlElement) xmlElement3.SelectSingleNode(path);
      
      if (xmlElement6 == null)
      {
        element.SetAttribute("action", "add");
      }
      else
      {
        element.SetAttribute("action", "edit");
        element.SetAttribute("id", xmlElement6.GetAttribute("id"));
      }
    }
    
    // Values in the existing List whose value matches no member are deleted; ImportNode with deep
    // false copies only the Item element and its attributes, which keeps the id needed to delete
    // it.
    if (xmlElement3 != null)
    {
      foreach (XmlElement xmlElement7 in xmlElement3.SelectNodes("Relationships/Item[@type='Value']/value"))
      {
        var innerText = xmlElement7.InnerText;
        if (notNullRequestItem1.SelectSingleNode("Relationships/Item[@type='Value'][value='" + innerText + "']") == null)
        {
          var element = (XmlElement) contextXmlDocument1_.ImportNode(xmlElement7.ParentNode, false);

          element.SetAttribute("action", "delete");

          notNullRequestItem2.AppendChild(element);
        }
      }
    }

    applyItem.ApplyItem(contextXmlDocument1_, xmlDocument1_);

    // Faults from the final apply are copied into outDom; on success outDom is left untouched.
    if (!Soap.HasAnyFault(xmlDocument1_))
      return;

    BaseXml.CopyXmlDocument(outDom, xmlDocument1_);
  }

  /// <summary>
  /// Looks up a property by name on an ItemType and lets Property.Check turn the id, data_type and
  /// is_federated rows into a PropertyError; create_polyitem_view treats any non-zero result as a
  /// failure.
  /// </summary>
  private PropertyError Checkprop(string itmid, string propname)
  {
    var sql = "SELECT [id], [data_type], [is_federated] FROM " + database.InnDatabase.GetTableName("Property") + " WHERE [source_id]=@itemid AND [name]=@propname";
    var parameters = new InnovatorDBCommandParameterCollection()
    {
      {
        "@itemid",
        InnovatorDataType.item_,
        itmid
      },
      {
        "@propname",
        InnovatorDataType.string_,
        propname
      }
    };
    return Property.Check(database.InnDatabase.CreateCommand(sql, parameters).ExecuteReader());
  }

  /// <summary>
  /// Rebuilds the instance view as a UNION ALL with one SELECT per member. Columns come from the
  /// polymorphic ItemType's own properties: ml_string ones expand to one column per translation
  /// name, and 'itemtype' is left out because each SELECT supplies the member id as ITEMTYPE.
  /// Example: members A and B with properties name and effective_date, B not versionable, gives
  /// SELECT 'A' as ITEMTYPE, A.name, A.effective_date FROM A UNION ALL SELECT 'B', B.name, NULL
  /// FROM B.
  /// </summary>
  private void create_polyitem_view(XmlDocument inDom, XmlDocument outDom)
  {
    var id = Soap.GetNotNullRequestItem(inDom, errorLookup).GetAttribute("id");
    
    var contextXmlDocument = BaseXml.CreateNewXMLDocument();
    var xmlDocument = BaseXml.CreateNewXMLDocument();

    contextXmlDocument.LoadXml("<Item type='ItemType' action='get' levels='1' ><id>" + id + "</id></Item>");
    applyItem.ApplyItem(contextXmlDocument, xmlDocument);
    
    var itemTypeElement = Soap.GetNotNullRequestItem(xmlDocument, errorLookup);

    var itmType = cacheItemType.GetItemType(CriteriaType.Id, id);
    
    logger.LogDebug("itemType: {@itemType}",itemTypeElement);
    logger.LogDebug("itmType: {@itmType}",itmType);
    
    var instanceData = itmType.InstanceData;
    var xmlNodeList = itemTypeElement.SelectNodes("Relationships/Item[@type='Morphae']/related_id/Item");
    var unionSql = string.Empty;
    var columnNames = new List<string>();
    var basePropertyNames = new Dictionary<string, string>();
    
    foreach (XmlElement nameElement in itemTypeElement.SelectNodes("Relationships/Item[@type='Property']/name"))
    {
      var propertyName = nameElement.InnerText;
      var element = (XmlElement) nameElement.ParentNode.SelectSingleNode("data_type");
      var dataType = string.Empty;
      if (element != null)
        dataType = element.InnerText;
      if (!string.Equals(propertyName, "itemtype", StringComparison.Ordinal))
      {
        // basePropertyNames maps each translation column back to its property, so Checkprop looks
        // up the real property name.
        if (string.Equals(dataType, "ml_string", StringComparison.Ordinal))
        {
          var translations = i18NHelper.GetTranslationsList4Property(propertyName, "faked_src_id", false);
          for (var index = 0; index < translations.Count; ++index)
          {
            var name = translations[index].Name;
            columnNames.Add(name);
            basePropertyNames.Add(name, propertyName);
          }
        }
        else
        {
          columnNames.Add(propertyName);
        }
      }
    }

    string createViewSql;
    if (xmlNodeList.Count > 0)
    {
      foreach (XmlElement xmlElement in xmlNodeList)
      {
        var memberTypeId = xmlElement.GetAttribute("id");

        var itemType = cacheItemType.GetItemType(CriteriaType.Id, memberTypeId);

        var memberInstanceData = itemType.InstanceData;

        var isVersionable = itemType.IsVersionable;

        // The member id becomes a string literal, with any single quote doubled.
        var columns = "COALESCE('" + memberTypeId.Replace("'", "''") + "', NULL) as ITEMTYPE";

        foreach (string columnName in columnNames)
        {
          var error = Checkprop(memberTypeId, basePropertyNames.ContainsKey(columnName) ? basePropertyNames[columnName] : columnName);
          // Every column except the three date columns must pass the check on each member; the
          // first failure sets a fault naming both instance tables and the column, and no view is
          // created.
          if (!string.Equals(columnName, "effective_date", StringComparison.Ordinal) && !string.Equals(columnName, "release_date", StringComparison.Ordinal) && !string.Equals(columnName, "superseded_date", StringComparison.Ordinal) && error != 0)
          {
            Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup(Property.ErrorKey(error), instanceData, memberInstanceData, columnName));
            return;
          }
          
          var name = database.InnDatabase.QuoteName(columnName);

          // On members that are not versionable, the date columns are filled with NULL, so every
          // SELECT in the union has the same columns in the same order.
          if (!isVersionable &&
              (string.Equals(columnName, "effective_date", StringComparison.Ordinal) ||
               string.Equals(columnName, "release_date", StringComparison.Ordinal) ||
               string.Equals(columnName, "superseded_date", StringComparison.Ordinal)))
          {
            columns = columns + ",NULL as " + name;
          }
          else
          {
            columns = columns + ", " + database.InnDatabase.GetTableName(memberInstanceData) + "." + name + " as " + name;
          }
        }
        if (!string.IsNullOrEmpty(unionSql))
          unionSql += " UNION ALL ";
        unionSql = unionSql + "SELECT " + columns + " FROM " + database.InnDatabase.GetTableName(memberInstanceData);
      }
      createViewSql = "CREATE VIEW " + database.InnDatabase.GetDBObjectOwnerPrefix() + database.InnDatabase.GetTableName(instanceData) + " AS " + unionSql;
    }
    else
    {
      var columns = "NULL as ITEMTYPE";
      
      foreach (var columnName in columnNames)
      {
        var name = database.InnDatabase.QuoteName(columnName);
        columns = columns + ",NULL as " + name;
      }
      
      createViewSql = "CREATE VIEW " + database.InnDatabase.GetDBObjectOwnerPrefix() + database.InnDatabase.GetTableName(instanceData) + " AS" + (" SELECT " + columns + " FROM " + database.InnDatabase.GetTableName("ITEMTYPE") + " WHERE 1=0");
    }
    
    // Any table or view under the instance name, and its secured and token-protected functions,
    // are dropped before CREATE VIEW; the functions are regenerated from the ItemType's permission
    // only after the view exists.
    database.InnDatabase.DropTable(instanceData);
    database.InnDatabase.DropView(instanceData);
    
    permissions.ItemTypePermissionController.DropSecuredFunction(instanceData, false);
    tokenProtectedFunctions.DropTokenProtectedFunction(instanceData);
    
    database.InnDatabase.ExecuteSQL(createViewSql);

    var permissionById = permissions.ItemTypePermissionFactory.GetPermissionById(itmType.Id);
    
    permissions.ItemTypePermissionController.RegenerateSecuredFunction(permissionById, RegenerationStrategy.All, RegenerationMode.Optimized);
    tokenProtectedFunctions.RegenerateTokenProtectedFunction(permissionById);
  }

  /// <summary>
  /// Attaches one server event per listed name; the loop carries on through faults from earlier
  /// events.
  /// </summary>
  private void create_polyitem_events(XmlDocument inDom, XmlDocument outDom)
  {
    foreach (var eventName in new[]{"onBeforeDelete","onBeforeLock","onBeforeUnlock","onBeforeVersion","onBeforeUpdate","onBeforeAdd","onBeforeCopy"})
      create_polyitem_event(inDom, outDom, eventName);
  }

  /// <summary>
  /// Finds Method polymorphic_item_&lt;eventName&gt;, then a Server Event that links this ItemType
  /// to it for that event, and adds one only when that search returns a zero fault.
  /// </summary>
  private void create_polyitem_event(XmlDocument inDom, XmlDocument outDom, string eventName)
  {
    var id = Soap.GetNotNullRequestItem(inDom, errorLookup).GetAttribute("id");
    
    var contextXmlDocument = BaseXml.CreateNewXMLDocument();
    
    contextXmlDocument.LoadXml("<Item type='Method' select='id'><name>polymorphic_item_" + eventName + "</name></Item>");
    getItem.GetItem(contextXmlDocument, outDom);
    
    if (Soap.HasAnyFault(outDom))
      return;
    
    var attribute = Soap.GetNotNullResponseItem(outDom, errorLookup).GetAttribute("id");
    
    contextXmlDocument.LoadXml("<Item type='Server Event' select='id'>\t" +
                               "<source_id>" + id + "</source_id>\t" +
                               "<related_id>" + attribute + "</related_id>\t" +
                               "<server_event>" + eventName + "</server_event></Item>");
    getItem.GetItem(contextXmlDocument, outDom);
    
    // A non-zero fault is an error and ends here; no fault means the Server Event already exists;
    // only a zero fault reaches AddItem.
    if (Soap.HasNonZeroFault(outDom))
      return;
    
    if (!Soap.HasAnyFault(outDom))
      return;
    
    logger.LogDebug("create_polyitem_events: {@request}", contextXmlDocument);
    // The Server Event search document is reused as the add request.
    addItem.AddItem(contextXmlDocument, outDom);
  }
}
