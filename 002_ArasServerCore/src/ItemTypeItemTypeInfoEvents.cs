/*
 * Event hooks for creating and updating item type definitions, driven by the item XML that arrives
 * with each request. Before an add, the item gets default implementation type, use_src_access and
 * versioning discipline values, and the versionable, relationship and discipline combination is
 * checked. After the add, system property definitions are merged into the item's Relationships
 * node, the table name is stored, the table is created and a secured function is made. Before an
 * update, name, relationship and versioning changes become table renames, property deletes or
 * merges, and database constraint changes. After an update, grid layout column settings and cached
 * relationship types are reset.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
  /// <summary>
  /// Specialises the base item type events. AfterAdd, BeforeAdd and BeforeUpdate call the base hook
  /// first and then apply their own steps; AfterUpdate does not call the base.
  /// </summary>
  internal class ItemTypeItemTypeInfoEvents : ItemTypeInfoEvents
  {
    /// <summary>
    /// Name of the item property that holds the versioning discipline. GetVersioningDiscipline
    /// reads it, and it is set to null whenever the type is not versionable.
    /// </summary>
    private const string VersioningDisciplinePropertyName = "manual_versioning";
    /// <summary>
    /// Supplies the default language code written into the xml:lang attribute of labels in the
    /// generated property definitions.
    /// </summary>
    private readonly ISessionI18nContext _sessionI18NContext;

    internal ItemTypeItemTypeInfoEvents(ItemTypeInfo itemTypeInfoModel, ISessionI18nContext sessionI18NContext) : base(itemTypeInfoModel)
    {
      _sessionI18NContext = sessionI18NContext;
    }

    /// <summary>
    /// Holds the three settings that together decide whether a versioning setup is allowed. On add
    /// they come from the request item; on update they come from the request, falling back to the
    /// stored row.
    /// </summary>
    private class CombinationOfIsVersionableIsRelationshipVersioningDiscipline
    {
      internal bool IsRelationship;
      internal bool IsVersionable;
      internal VersioningDisciplineType VersioningDiscipline;

      /// <summary>
      /// Accepted combinations are a versionable relationship with Baseline, a versionable
      /// non-relationship with Manual or Automatic, and a non-versionable type with None. Anything
      /// else throws NotImplementedException with a message naming the rejected discipline.
      /// Example: IsVersionable true, IsRelationship true and discipline Manual raise the
      /// relationship message.
      /// </summary>
      internal void AssertIsValid()
      {
        var isBad = false;
        string messageAboutBad = null;
        if (this.IsVersionable)
        {
          if (this.IsRelationship)
          {
            if (this.VersioningDiscipline != VersioningDisciplineType.Baseline)
            {
              isBad = true;
              messageAboutBad = $"Support of \"{this.VersioningDiscipline}\" versioning discipline for relationships is not implemented.";
            }
          }
          else if (this.VersioningDiscipline != VersioningDisciplineType.Manual
            && this.VersioningDiscipline != VersioningDisciplineType.Automatic)
          {
            isBad = true;
            messageAboutBad = $"Support of \"{this.VersioningDiscipline}\" versioning discipline for items is not implemented.";
          }
        }
        else if (this.VersioningDiscipline != VersioningDisciplineType.None)
        {
          isBad = true;
          messageAboutBad = $"Support of \"{this.VersioningDiscipline}\" versioning discipline for not versionable items is not implemented.";
        }

        // Each branch only records what was wrong, and the single throw here reports it.
        if (isBad)
        {
          throw new NotImplementedException(messageAboutBad);
        }
      }
    }

    /// <summary>
    /// Used when an update turns an existing type into a relationship. It merges a RelationshipType
    /// whose relationship_id is this type's id and whose name is the given name. It then queues
    /// merge actions for the source_id, related_id, behavior and sort_order property definitions on
    /// the item's Relationships node, so the rest of the update processes them.
    /// </summary>
    private static void AddRelationshipSpecificSystemProperties(XmlNode item, string id, string name, IAddItem addItemProxy)
    {
      // Each Property element carries a where clause on source_id and name instead of an id. The
      // definition is therefore matched by this type's id and the property name, not by a property
      // id.
      var augment =
@"<augment><Item type=""Property"" where=""source_id='" + id + @"' AND name='source_id'""><is_required>0</is_required><is_indexed>1</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>source_id</name><data_type>item</data_type><readonly>1</readonly></Item><Item type=""Property"" where=""source_id='" + id + @"' AND name='related_id'""><is_required>0</is_required><is_indexed>1</is_indexed><is_keyed>0</is_keyed><name>related_id</name><data_type>item</data_type><readonly>0</readonly></Item><Item type=""Property"" where=""source_id='" + id + @"' AND name='behavior'""><is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>behavior</name><data_type>list</data_type><stored_length>64</stored_length><data_source>  <Item type='List' action='get' levels='0' select='id'><name>Item Behavior</name></Item></data_source><readonly>0</readonly></Item><Item type=""Property"" where=""source_id='" + id + @"' AND name='sort_order'""><is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>1</is_hidden><is_hidden2>1</is_hidden2><name>sort_order</name><data_type>integer</data_type><readonly>0</readonly></Item></augment>";

      var relationshipProperties = BaseXml.CreateNewXMLDocument();
      relationshipProperties.LoadXml(augment);

      // The property nodes are selected from the augment root before LoadXml replaces the document
      // content. They are imported into the item at the end.
      var propertyDefinitionList = relationshipProperties.DocumentElement.SelectNodes("Item");
      // The same document is reused for the RelationshipType merge request, with the type's name
      // and its id as relationship_id.
      relationshipProperties.LoadXml("<Item type='RelationshipType' action='merge'>" +
                                     "  <name>" + name + "</name>" +
                                     "  <relationship_id>" + id + "</relationship_id></Item>");

      // AddItem writes its response into doc. A SOAP fault in that response stops the update, and
      // the response itself becomes the error.
      var doc = BaseXml.CreateNewXMLDocument();
      addItemProxy.AddItem(relationshipProperties, doc);

      if (Soap.HasAnyFault(doc))
      {
        throw new InnovatorServerException(doc);
      }

      var reltag = GetOrCreateRelationshipsTag(item);

      // Each property definition is switched to merge and copied into the item's own document
      // before it is appended.
      foreach (XmlElement propDef in propertyDefinitionList)
      {
        propDef.SetAttribute("action", "merge");
        reltag.AppendChild(reltag.OwnerDocument.ImportNode(propDef, true));
      }
    }

    /// <summary>
    /// Runs after the item type row exists. Builds the full system property set for this type from
    /// the polymorphic, common, relationship and versionable parts that apply. It merges that set
    /// with the properties the request already supplied, stores and creates the instance table,
    /// orders the relationships and registers the secured function. The table name goes back to the
    /// caller through the ref parameter.
    /// </summary>
    internal override void AfterAdd(XmlElement item,
                                    ref string itemTypeTableName,
                                    ICache cache,
                                    ICacheItemType cacheItemType,
                                    ICacheList cacheList,
                                    IDatabase db,
                                    IAddItem addItem,
                                    IGetItem getItem,
                                    IErrorLookup errorLookup,
                                    IPermissions permissions,
                                    IPropertyValidator propertyValidator)
    {
      base.AfterAdd(item, ref itemTypeTableName, cache, cacheItemType, cacheList, db, addItem, getItem, errorLookup, permissions, propertyValidator);

      // The id attribute becomes the data_source of the id and config_id properties and the key of
      // the INSTANCE_DATA update.
      var id = item.GetAttribute("id");
      var name = BaseXml.GetNodeElement(item, "name");

      // A missing or empty name stops the add with a general server fault, because the table name
      // is derived from it.
      if (string.IsNullOrEmpty(name))
      {
        var message = errorLookup.Lookup("AddItem_Implementation_ItemTypeNameNotFound");
        var errDom = BaseXml.CreateNewXMLDocument();
        Soap.SetErrorMessage(errDom, FaultCodes.Aras_GeneralServerFault, message, "GetItemProperty of name returned Nothing");
        throw new InnovatorServerException(errDom);
      }

      // Set_implementation_type_BeforeAdd has already filled this with Table if the request left
      // it empty.
      var implementationType = ImplementationTypeHelper.ToEnum(BaseXml.GetNodeElement(item, "implementation_type"));


      // All generated parts are assembled into one augment element that declares the i18n prefix,
      // so the prefixed label elements in every part parse together.
      var stringBuilder = new StringBuilder();
      var defaultLanguageCode = _sessionI18NContext.GetDefaultLanguageCode();
      var isRelationship = string.Equals(BaseXml.GetNodeElement(item, "is_relationship"), "1", StringComparison.Ordinal);
      stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "<augment xmlns:{0}='{1}'>", "i18n", "http://www.aras.com/I18N");
      // Parts are appended in this order: the polymorphic itemtype property, the common set, then
      // the relationship and versionable properties. MergePropertyDefinitions later moves team_id
      // to the end.
      if (implementationType == ImplementationType.Polymorphic)
      {
        stringBuilder.Append(GetXmlForSpecificPropertiesOfPolymorphicItemType(name, defaultLanguageCode));
      }
      stringBuilder.Append(GetXmlForCommonPropertiesOfAllItemTypes(id, cacheItemType, defaultLanguageCode, isRelationship, implementationType));
      if (isRelationship)
      {
        stringBuilder.Append(GetXmlForSpecificPropertiesOfRelationshipItemType(cacheList));
      }

      // Versionable types get release_date, effective_date and superseded_date with action add.
      // BeforeUpdate builds the same three definitions but targets them with where clauses
      // instead.
      var isVersionable = false;
      if (string.Equals("1", BaseXml.GetNodeElement(item, "is_versionable"), StringComparison.Ordinal))
      {
        isVersionable = true;
        stringBuilder.Append(
          GetXmlForSpecificPropertiesOfVersionableItemType(
            "action='add' doGetItem='0'",
            "action='add' doGetItem='0'",
            "action='add' doGetItem='0'",
            _sessionI18NContext));
      }
      stringBuilder.Append("</augment>");

      // Loading the combined text parses every generated part, so malformed markup throws here
      // before the database is touched.
      var defaultProperties = BaseXml.CreateNewXMLDocument();
      defaultProperties.LoadXml(stringBuilder.ToString());
      var defaultPropertiesElement = defaultProperties.DocumentElement;

      // Generated definitions either replace or join the request's own property items under
      // Relationships.
      var relationshipsTag = GetOrCreateRelationshipsTag(item);
      MergePropertyDefinitions(relationshipsTag, defaultPropertiesElement);

      // Example: the name 'Part Document' gives the table name 'PART_DOCUMENT'. That value is
      // written to the item type's INSTANCE_DATA column with parameterised SQL before the table is
      // created.
      itemTypeTableName = GenerateTableName(name);
      var conn = db.InnDatabase;
      var parameters = new InnovatorDBCommandParameterCollection();
      var updateInstanceDataStatement = @"UPDATE " + conn.GetTableName("ItemType") + " SET [INSTANCE_DATA]=@instance_data WHERE [ID]=@id";
      parameters.Add("@instance_data", InnovatorDataType.string_, itemTypeTableName);
      parameters.Add("@id", InnovatorDataType.item_, id);
      conn.ExecuteSQL(updateInstanceDataStatement, parameters);

      // Only versionable, non-polymorphic types get the nullable uniqueness helper column. This is
      // the same column BeforeUpdate adds or drops when versioning is switched on or off.
      conn.CreateTable(itemTypeTableName);
      if (isVersionable && implementationType != ImplementationType.Polymorphic)
      {
        var uniqueHelperColumn = new InnovatorDBColumn(
          "ARAS:UNIQUENESS_HELPER",
          InnovatorDataType.item_);
        uniqueHelperColumn.Nullable = true;
        db.InnDatabase.AddColumn(itemTypeTableName, uniqueHelperColumn);
      }

      // Ordering runs after the merge, so the generated properties are sorted together with those
      // from the request.
      ReorganizeRelationships(relationshipsTag);

      // An empty permission built from the table name and the item drives creation of the secured
      // function for the new table.
      var itemTypePermission = new AccessControl.RoleBased.EmptyItemTypePermission(itemTypeTableName, item);
      permissions.ItemTypePermissionController.CreateSecuredFunction(itemTypePermission);
    }

    /// <summary>
    /// Rebuilds the Relationships node in place. System properties other than related_id come first
    /// in their existing order, then every other property including related_id, then all
    /// non-Property items. Example: if id and created_on match Constants.SystemProperties,
    /// [my_prop, id, related_id, RelX, created_on] becomes [id, created_on, my_prop, related_id,
    /// RelX].
    /// </summary>
    private static void ReorganizeRelationships(XmlNode itemRels)
    {
      // A parsed copy is used because RemoveAll below empties the original node, and the
      // selections must outlive that.
      var tempDoc = BaseXml.CreateNewXMLDocument();
      tempDoc.LoadXml(itemRels.OuterXml);

      var propsList = tempDoc.DocumentElement.SelectNodes("Item[@type='Property']");
      var propsLast = new List<XmlNode>();

      var relsList = tempDoc.DocumentElement.SelectNodes("Item[not(@type='Property')]");

      // XmlElement.RemoveAll drops the node's attributes as well as its children.
      itemRels.RemoveAll();
      // Add system properties first, except the quirky "related_id"
      foreach (XmlNode prop in propsList)
      {
        // Nodes are imported from the copy into the item's own document before they can be
        // appended there.
        var propNode = itemRels.OwnerDocument.ImportNode(prop, true);
        var name = XmlItem.GetItemProperty(propNode, "name");
        if (Constants.SystemProperties.IsMatch(name) && !string.Equals(name, "related_id", StringComparison.Ordinal))
        {
          itemRels.AppendChild(propNode);
        }
        else
        {
          // Non-system properties and related_id are held back and appended after the system ones,
          // keeping their relative order.
          propsLast.Add(propNode);
        }
      }
      foreach (var prop in propsLast)
      {
        itemRels.AppendChild(prop);
      }

      // Add Relationships after the properties.
      foreach (XmlNode rel in relsList)
      {
        var relNode = itemRels.OwnerDocument.ImportNode(rel, true);
        itemRels.AppendChild(relNode);
      }
    }

    /// <summary>
    /// Fills in defaults before validating, so the check sees the values that will actually be
    /// stored. Implementation type, use_src_access and versioning discipline are set first; the
    /// combination check runs last and throws on a rejected setup.
    /// </summary>
    internal override void BeforeAdd(
      XmlElement item,
      XmlDocument errorDom,
      IErrorLookup errorLookup,
      IPropertyValidator propertyValidator,
      IAddItem addItem,
      ITransaction transaction,
      ICacheItemType cacheItemType,
      ICacheProperties cacheProperties,
      ICache сache,
      IGuidModule guid)
    {
      base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType, cacheProperties, сache, guid);

      Set_implementation_type_BeforeAdd(item);
      Set_use_src_access_BeforeAdd(item);
      Set_versioning_discipline_BeforeAdd(item);
      new CombinationOfIsVersionableIsRelationshipVersioningDiscipline
      {
        IsRelationship = GetIsRelationship(item),
        IsVersionable = GetIsVersionable(item),
        VersioningDiscipline = GetVersioningDiscipline(item),
      }.AssertIsValid();
    }

    /// <summary>
    /// Compares the request with the stored row, falling back to stored values for anything the
    /// request leaves out. After the versioning check it handles, in order, a rename, a change of
    /// is_relationship, a change of is_versionable and a sent class_structure.
    /// </summary>
    internal override void BeforeUpdate(UpdateItemInstructions instructions,
                                        XmlElement item,
                                        UpdatedItemInfoFromDb itemInfoFromDb,
                                        IDatabase db,
                                        IErrorLookup errorLookup,
                                        ITransaction transaction,
                                        ICache сache,
                                        IDelete deleteItem,
                                        IAddItem addItem,
                                        IGetItem getItem,
                                        IPermissions permissions,
                                        IGuidModule guid,
                                        ITokenProtectedFunctions tokenProtectedFunctions,
                                        IPropertyValidator propertyValidator)
    {
      base.BeforeUpdate(instructions, item, itemInfoFromDb, db, errorLookup, transaction, сache, deleteItem, addItem, getItem, permissions, guid, tokenProtectedFunctions, propertyValidator);

      // The cast expects the item-type-specific row info; any other subtype throws
      // InvalidCastException.
      var itemTypeModelFromDb = (UpdatedItemTypeInfoFromDb)itemInfoFromDb;

      var name = itemTypeModelFromDb.name;
      var tableName = itemTypeModelFromDb.instance_data;
      var implementationType = itemTypeModelFromDb.implementation_type;
      var isRelationshipFromDb = itemTypeModelFromDb.is_relationship;
      var isVersionableFromDb = itemTypeModelFromDb.is_versionable;

      // A null result means the request did not send implementation_type, so the stored value is
      // used. The same fallback is applied to name further down.
      var newImplType = BaseXml.GetNodeElement(item, "implementation_type") ?? implementationType;
      // ItemPropertyExists decides the fallback, so a value the request sends explicitly wins even
      // when it reads as false.
      var isRelationship = XmlItem.ItemPropertyExists(item, "is_relationship")
        ? GetIsRelationship(item)
        : isRelationshipFromDb;
      var isVersionable = XmlItem.ItemPropertyExists(item, "is_versionable")
        ? GetIsVersionable(item)
        : isVersionableFromDb;
      if (!isVersionable)
      {
        // We have an opinion: make sure it does not conflict with data from DB.
        XmlItem.SetItemPropertyNull(item, VersioningDisciplinePropertyName, true);
      }
      // For a non-versionable type, the property has just been set to null in the request.
      // Whenever ItemPropertyExists reports it, the discipline is read from the request rather
      // than from the stored row.
      var versioningDiscipline = XmlItem.ItemPropertyExists(item, VersioningDisciplinePropertyName)
        ? GetVersioningDiscipline(item)
        : itemTypeModelFromDb.versioning_discipline;
      new CombinationOfIsVersionableIsRelationshipVersioningDiscipline
      {
        IsRelationship = isRelationship,
        IsVersionable = isVersionable,
        VersioningDiscipline = versioningDiscipline,
      }.AssertIsValid();

      // Stays the stored table name unless the name changes. The versioning block below uses this
      // value, so it works on the renamed table.
      var newTableName = tableName;

      var itemTypeId = itemInfoFromDb.id;
      var конн = db.InnDatabase;
      var newName = BaseXml.GetNodeElement(item, "name") ?? name;
      // Rename Table if it's name has changed
      if (string.Compare(newName, name, StringComparison.Ordinal) != 0)
      {
        // Example: renaming to 'Design Note' targets the table 'DESIGN_NOTE'.
        var temp = GenerateTableName(newName);
        newTableName = temp;
        // The table rename and the dropping of the old secured and token protected functions share
        // one try block. Any failure is reported as a general server fault that includes the
        // exception message.
        try
        {
          конн.RenameTable(tableName, temp);

          // For non-polymorphic types, the function to drop is found through the stored
          // permission's InstanceData. Polymorphic types drop it directly by the old table name.
          if (!string.Equals("polymorphic", newImplType, StringComparison.Ordinal))
          {
            var itemTypePermission = permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeId);
            permissions.ItemTypePermissionController.DropSecuredFunction(itemTypePermission.InstanceData, true);
          }
          else
          {
            permissions.ItemTypePermissionController.DropSecuredFunction(tableName, true);
          }
          // The token protected function is dropped by the old table name in both cases.
          tokenProtectedFunctions.DropTokenProtectedFunction(tableName);
        }
        catch (Exception ex)
        {
          var message = errorLookup.Lookup("BeforeItemTypeUpdate_InternalErrorRenameFailed");
          var errDom = BaseXml.CreateNewXMLDocument();
          Soap.SetErrorMessage(errDom, FaultCodes.Aras_GeneralServerFault, message,
                               "UpdateItem: BeforeItemTypeUpdate: Renaming failed (" + ex.Message + ")");
          throw new InnovatorServerException(errDom);
        }
        // The item type row gets its new table name and name in one statement, keyed by id.
        var itemTypeTN = конн.GetTableName("ITEMTYPE");
        var query = " UPDATE " + itemTypeTN + " SET instance_data = @newTableName, name = @newName " +
                    " WHERE id = @id";
        var parms = new InnovatorDBCommandParameterCollection {{"@id", InnovatorDataType.item_, itemTypeId},
                                                               {"@newTableName", InnovatorDataType.string_, temp},
                                                               {"@newName", InnovatorDataType.string_, newName}};
        конн.ExecuteSQL(query, parms);

        // Uses the stored relationship flag, because only a type that already had a
        // RelationshipType row has one to rename. That row's cached entry is cleared using the id
        // read back from it.
        if (isRelationshipFromDb)
        {
          var reltypeTN = конн.GetTableName("RELATIONSHIPTYPE");
          query = " UPDATE " + reltypeTN + " SET name = @newName " +
                  " WHERE relationship_id = @id";
          parms.Clear();
          parms.Add("@newName", InnovatorDataType.string_, newName);
          parms.Add("@id", InnovatorDataType.item_, itemTypeId);
          конн.ExecuteSQL(query, parms);

          query = " SELECT id " +
                  " FROM " + reltypeTN +
                  " WHERE relationship_id = @id ";
          parms.Clear();
          parms.Add("@id", InnovatorDataType.item_, itemTypeId);
          var reltypeId = конн.ExecuteSelectCommand(query, parms).GetValue<string>("id");
          сache.ClearCachedItemById("RelationshipType", reltypeId);
        }

        // Only non-polymorphic types have their cached item type cleared and their secured and
        // token protected functions recreated from a freshly fetched permission.
        if (!string.Equals("polymorphic", newImplType, StringComparison.Ordinal))
        {
          сache.ClearCachedItemById("ItemType", itemTypeId);
          var itemTypePermission = permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeId);
          permissions.ItemTypePermissionController.CreateSecuredFunction(itemTypePermission);

          tokenProtectedFunctions.CreateTokenProtectedFunction(itemTypePermission);
        }
      }

      // Switching is_relationship off deletes the RelationshipType row that points at this type.
      // Switching it on merges one and queues the four relationship properties on the request
      // item. newName is used so the new RelationshipType matches a rename made in the same
      // request.
      if (isRelationship != isRelationshipFromDb)
      {
        if (isRelationshipFromDb && !isRelationship)
        {
          DeleteRelationshipSpecificSystemProperties(itemTypeId, конн, deleteItem);
        }
        else if (!isRelationshipFromDb & isRelationship)
        {
          AddRelationshipSpecificSystemProperties(item, itemTypeId, newName, addItem);
        }
      }

      // The three date property definitions are built with where clauses on this type's id and
      // name. The same list therefore serves both for deleting existing rows and for merging new
      // ones in.
      if (isVersionable != isVersionableFromDb)
      {
        var stringBuilder = new StringBuilder();
        stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "<augment xmlns:{0}='{1}'>",
          "i18n", "http://www.aras.com/I18N");
        stringBuilder.Append(
          GetXmlForSpecificPropertiesOfVersionableItemType(
            $"where=\"source_id='{itemTypeId}' AND name='release_date'\"",
            $"where=\"source_id='{itemTypeId}' AND name='effective_date'\"",
            $"where=\"source_id='{itemTypeId}' AND name='superseded_date'\"",
            _sessionI18NContext));
        stringBuilder.Append("</augment>");
        var defaultProperties = BaseXml.CreateNewXMLDocument();
        defaultProperties.LoadXml(stringBuilder.ToString());
        // Selected once and reused by whichever branch runs.
        var defaultPropertiesDefinitionList = defaultProperties.DocumentElement.SelectNodes("Item");

        var stateChange = string.Empty; // Can be "" (no change needed), "add" or "delete" during this event
        // Turning versioning off sends one delete request per date property, each loaded alone
        // into defProps.
        if (isVersionableFromDb & !isVersionable)
        {
          stateChange = "delete";
          var defProps = BaseXml.CreateNewXMLDocument();
          foreach (XmlElement prop in defaultPropertiesDefinitionList)
          {
            defProps.LoadXml(prop.OuterXml);
            deleteItem.DeleteItem(defProps);
          }
        }
        else if (!isVersionableFromDb & isVersionable)
        {
          stateChange = "add";
          var relationshipsTag = GetOrCreateRelationshipsTag(item);
          foreach (XmlElement propDef in defaultPropertiesDefinitionList)
          {
            propDef.SetAttribute("action", "merge");
            relationshipsTag.AppendChild(
              relationshipsTag.OwnerDocument.ImportNode(propDef, true)
            );
          }
        }

        // Database changes follow only for non-polymorphic types. This mirrors AfterAdd, where
        // polymorphic types never get the uniqueness helper column.
        if (!string.Equals("polymorphic", newImplType, StringComparison.Ordinal))
        {
          var itemTypePermission = permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeId);
          // Adding versioning creates the helper column, adds the helper to unique constraints,
          // adds the version unique constraint and an index on config_id and is_current, then
          // rebuilds the secured module. The token protected module is rebuilt only when the
          // permission says the type is token protected.
          if (string.Equals(stateChange, "add", StringComparison.Ordinal))
          {
            var uniquenessHelperColumn = new InnovatorDBColumn("ARAS:UNIQUENESS_HELPER", InnovatorDataType.item_);
            uniquenessHelperColumn.Nullable = true;
            db.InnDatabase.AddColumn(newTableName, uniquenessHelperColumn);

            db.InnDatabase.AddUniquenessHelperFromUniqueConstraint(newTableName);

            db.InnDatabase.AddVersionUniqueConstraint(newTableName);
            // Index name example: table 'PART' gives 'IX_PART_Config_Id_Is_Current'. The delete
            // branch builds the same name to remove the index.
            db.InnDatabase.AddIndex(new DBIndexInfo
            {
              TableName = newTableName,
              IndexColumnNames = new List<string>{"config_id", "is_current"},
              IndexName = "IX_" + newTableName + "_Config_Id_Is_Current"
            });
            db.InnDatabase.RebuildSqlModule(newTableName, "secured");
            if (itemTypePermission.IsTokenProtected)
            {
              db.InnDatabase.RebuildSqlModule(newTableName, "tokenprotected");
            }
          }
          else if (string.Equals(stateChange, "delete", StringComparison.Ordinal))
          {
            // On removal, the helper is taken out of unique constraints before its column is
            // dropped. Then the version constraint and index are removed and the modules rebuilt,
            // just as on add.
            db.InnDatabase.DropUniquenessHelperFromUniqueConstraint(newTableName);

            db.InnDatabase.DropColumn(newTableName, "ARAS:UNIQUENESS_HELPER");

            db.InnDatabase.DropVersionUniqueConstraint(newTableName);
            db.InnDatabase.RemoveIndex(new DBIndexInfo
            {
              TableName = newTableName,
              IndexName = "IX_" + newTableName + "_Config_Id_Is_Current"
            });

            db.InnDatabase.RebuildSqlModule(newTableName, "secured");
            if (itemTypePermission.IsTokenProtected)
            {
              db.InnDatabase.RebuildSqlModule(newTableName, "tokenprotected");
            }
          }
        }
      }

      // A class_structure in the request pushes the classification change to the Property, life
      // cycle, Can Add and View relationships through their path columns, then to instances of the
      // type.
      if (XmlItem.ItemPropertyExists(item, "class_structure"))
      {
        var updateHandler = new ItemTypeClassStructureUpdateHandler(getItem, db, guid, errorLookup, item, _sessionI18NContext);
        // Property
        updateHandler.UpdateClassification("Property", "class_path");
        // ItemTypeLifeCycle
        updateHandler.UpdateClassification("ItemType Life Cycle", "class_path");
        // CanAdd
        updateHandler.UpdateClassification("Can Add", "class_path");
        // View
        updateHandler.UpdateClassification("View", "form_classification");

        // InstanceClassifications
        updateHandler.UpdateInstancesOfItem();
      }
    }

    /// <summary>
    /// For each updated item type id, clears column order and width in item grid layouts for that
    /// type. For relationship grid layouts whose relationship type has this id as related_id, it
    /// also clears search visibility. It then evicts the cached relationship types linked to the
    /// id.
    /// </summary>
    internal override void AfterUpdate(IEnumerable<string> idsToUpdate, IInnovatorDatabase innovatorDatabase, ICache cache, ICacheItemType cacheItemType, ICacheRelationshipType cacheRelationshipType, IPropertyValidator propertyValidator)
    {
      foreach (var itemId in idsToUpdate)
      {
        var parms = new InnovatorDBCommandParameterCollection();
        var query = string.Empty;

        //Remove all col_orders for all grid layouts that reference this itemtype.
        var itemTypeInfo = cacheItemType.TryGetItemType(CriteriaType.Name, "Core_ItemGridLayout");
        if (itemTypeInfo != null)
        {
          query = " UPDATE "
                  + innovatorDatabase.GetTableName(itemTypeInfo)
                  + " SET [col_order]=NULL, [col_widths] = NULL "
                  + " WHERE [item_type_id] = @id";
        }
        itemTypeInfo = cacheItemType.TryGetItemType(CriteriaType.Name, "Core_RelGridLayout");
        if (itemTypeInfo != null)
        {
          if (query.Length > 0)
          {
            query += ";";
          }

          query += " UPDATE "
                   + innovatorDatabase.GetTableName(itemTypeInfo)
                   + " SET [col_order]=NULL, [col_widths] = NULL, [search_vis] = NULL "
                   + " WHERE [rel_type_id] IN ("
                   + "SELECT [id] FROM " + innovatorDatabase.GetTableName("RELATIONSHIPTYPE") + " WHERE [related_id] = @id"
                   + ")";
        }

        // Nothing is executed when neither layout type exists.
        if (query.Length > 0)
        {
          parms.Clear();
          parms.Add("@id", InnovatorDataType.item_, itemId);
          innovatorDatabase.ExecuteSQL(query, parms);
        }

        // Results of GetRelTypesList and GetUsedasRelTypesList are concatenated, with a null list
        // treated as empty. Each id is then evicted from the cache in reverse order, and an id in
        // both lists is cleared twice.
        IEnumerable<RelationshipTypeInfo> relationshipList = Enumerable.Empty<RelationshipTypeInfo>();

        var relationships = cacheRelationshipType.GetRelTypesList(itemId, true);
        relationshipList = Enumerable.Concat(relationshipList, relationships ?? Enumerable.Empty<RelationshipTypeInfo>());
        relationships = cacheRelationshipType.GetUsedasRelTypesList(itemId);
        foreach (var r2 in Enumerable.Reverse(from r in Enumerable.Concat(relationshipList, relationships ?? Enumerable.Empty<RelationshipTypeInfo>()) select r.Id))
        {
          cache.ClearCachedItemById("RelationshipType", r2);
        }
      }
    }

    /// <summary>
    /// Finds the RelationshipType row whose relationship_id is this type and deletes it with
    /// preserveItemType set. If no row exists, nothing happens; only the first row read is deleted.
    /// </summary>
    private static void DeleteRelationshipSpecificSystemProperties(string id, IInnovatorDatabase conn, IDelete deleteItemProxy)
    {
      var relTypeTN = conn.GetTableName("RELATIONSHIPTYPE");
      var query = " SELECT " + "id" +
                  " FROM " + relTypeTN +
                  " WHERE " + "relationship_id" + " = @id ";
      var parms = new InnovatorDBCommandParameterCollection();
      parms.Add("@id", InnovatorDataType.item_, id);
      var reader = conn.ExecuteSelectCommand(query, parms);
      if (!reader.Eof)
      {
        var relTypeId = reader.GetValue<string>("id");
        var doc = BaseXml.CreateNewXMLDocument();
        doc.LoadXml("<Item type='RelationshipType' action='delete' id='" + relTypeId + "' preserveItemType='1' />");
        deleteItemProxy.DeleteItem(doc);
      }
    }

    /// <summary>
    /// Spaces become underscores and letters are upper-cased with the invariant culture, so 'my
    /// part' gives 'MY_PART'. Other characters pass through unchanged, and a null name throws
    /// NullReferenceException.
    /// </summary>
    internal static string GenerateTableName(string itemTypeName)
    {
      return itemTypeName.Replace(" ", "_").ToUpper(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the exact string '1' counts as true; '0', 'true', empty or missing all give false.
    /// GetIsVersionable follows the same rule.
    /// </summary>
    private static bool GetIsRelationship(XmlNode item)
    {
      return string.Equals(BaseXml.GetNodeElement(item, "is_relationship"), "1", StringComparison.Ordinal);
    }

    private static bool GetIsVersionable(XmlElement item)
    {
      return string.Equals(BaseXml.GetNodeElement(item, "is_versionable"), "1", StringComparison.Ordinal);
    }

    /// <summary>
    /// These five lookups resolve built-in item type ids by name for use as data_source values of
    /// the common properties. Each reads Id straight from the returned item type.
    /// </summary>
    private static string GetItemTypeIdentityId(ICacheItemType cacheItemType)
    {
      return cacheItemType.GetItemType(CriteriaType.Name, "Identity").Id;
    }

    private static string GetItemTypeLifeCycleStateId(ICacheItemType cacheItemType)
    {
      return cacheItemType.GetItemType(CriteriaType.Name, "Life Cycle State").Id;
    }

    private static string GetItemTypePermissionId(ICacheItemType cacheItemType)
    {
      return cacheItemType.GetItemType(CriteriaType.Name, "Permission").Id;
    }

    private static string GetItemTypeTeamId(ICacheItemType cacheItemType)
    {
      return cacheItemType.GetItemType(CriteriaType.Name, "Team").Id;
    }

    private static string GetItemTypeUserId(ICacheItemType cacheItemType)
    {
      return cacheItemType.GetItemType(CriteriaType.Name, "User").Id;
    }

    /// <summary>
    /// Returns the item's existing Relationships child, or appends a new empty one, so callers can
    /// always append to the result.
    /// </summary>
    private static XmlNode GetOrCreateRelationshipsTag(XmlNode item)
    {
      var relationshipsTag = item.SelectSingleNode("Relationships");
      if (relationshipsTag == null)
      {
        relationshipsTag = item.AppendChild(item.OwnerDocument.CreateElement("Relationships"));
      }

      return relationshipsTag;
    }

    private static VersioningDisciplineType GetVersioningDiscipline(XmlNode item)
    {
      return VersioningDisciplineTypeHelper.ToEnum(BaseXml.GetNodeElement(item, VersioningDisciplinePropertyName));
    }

    /// <summary>
    /// Builds the common system property definitions, each with action add and doGetItem 0. id and
    /// config_id point to this type; created_by_id, modified_by_id and locked_by_id to User;
    /// owned_by_id and managed_by_id to Identity; current_state to Life Cycle State; permission_id
    /// to Permission; team_id to Team. In the format text, {0} is the i18n prefix and {2} the
    /// language code.
    /// </summary>
    private static string GetXmlForCommonPropertiesOfAllItemTypes(string itemTypeId,
                                                                  ICacheItemType cacheItemType,
                                                                  string defaultLanguageCode,
                                                                  bool itemTypeIsRelationship,
                                                                  ImplementationType implementationType)
    {
      var itemTypeIdentityId = GetItemTypeIdentityId(cacheItemType);
      var itemTypeLifeCycleStateId = GetItemTypeLifeCycleStateId(cacheItemType);
      var itemTypeUserId = GetItemTypeUserId(cacheItemType);
      var itemTypePermissionId = GetItemTypePermissionId(cacheItemType);
      var itemTypeTeamId = GetItemTypeTeamId(cacheItemType);
      // keyed_name is indexed only for Table types that are not relationships. A relationship, or
      // any other implementation type, gives "0". This value is inserted by interpolation, before
      // string.Format runs.
      var indexKeyedName = itemTypeIsRelationship || implementationType != ImplementationType.Table ? "0" : "1";
      return string.Format(CultureInfo.InvariantCulture,
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>classification</name>" +
        "<{0}:label xml:lang='{2}'>Classification</{0}:label>" +
        "<data_type>string</data_type>" +
        "<stored_length>512</stored_length>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        $"<is_indexed>{indexKeyedName}</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>keyed_name</name>" +
        "<data_type>string</data_type>" +
        "<stored_length>128</stored_length>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>1</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>1</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>created_on</name>" +
        "<data_type>date</data_type>" +
        "<pattern>short_date_time</pattern>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>1</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>created_by_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeUserId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>owned_by_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeIdentityId + "</data_source>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>managed_by_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeIdentityId + "</data_source>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>modified_on</name>" +
        "<data_type>date</data_type>" +
        "<pattern>short_date_time</pattern>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>modified_by_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeUserId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>current_state</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeLifeCycleStateId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>state</name>" +
        "<data_type>string</data_type>" +
        "<stored_length>32</stored_length>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>locked_by_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeUserId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>is_current</name>" +
        "<data_type>boolean</data_type>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>major_rev</name>" +
        "<data_type>string</data_type>" +
        "<stored_length>8</stored_length>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>minor_rev</name>" +
        "<data_type>string</data_type>" +
        "<stored_length>8</stored_length>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>is_released</name>" +
        "<{0}:label xml:lang='{2}'>Released</{0}:label>" +
        "<data_type>boolean</data_type>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>not_lockable</name>" +
        "<{0}:label xml:lang='{2}'>Not Lockable</{0}:label>" +
        "<data_type>boolean</data_type>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>css</name>" +
        "<data_type>text</data_type>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>generation</name>" +
        "<data_type>integer</data_type>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>new_version</name>" +
        "<data_type>boolean</data_type>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>1</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>config_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>1</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>permission_id</name>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypePermissionId + "</data_source>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>team_id</name>" +
        "<{0}:label xml:lang='{2}'>Team</{0}:label>" +
        "<data_type>item</data_type>" +
        "<data_source>" + itemTypeTeamId + "</data_source>" +
        "<readonly>0</readonly>" +
        "</Item>",
        "i18n", "http://www.aras.com/I18N", defaultLanguageCode, indexKeyedName);
    }

    /// <summary>
    /// Builds the visible, read-only itemtype list property of a polymorphic type. Its data_source
    /// holds an embedded List add request named after the type. {0} is the prefix and {1} the
    /// language code.
    /// </summary>
    private static string GetXmlForSpecificPropertiesOfPolymorphicItemType(string itemTypeName, string defaultLanguageCode)
    {
      return string.Format(CultureInfo.InvariantCulture,
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>0</is_hidden>" +
        "<is_hidden2>0</is_hidden2>" +
        "<name>itemtype</name>" +
        "<{0}:label xml:lang='{1}'>ItemType</{0}:label>" +
        "<data_type>list</data_type>" +
        "<stored_length>64</stored_length>" +
        "<readonly>1</readonly>" +
        "<data_source><Item type='List' action='add'><name>" + itemTypeName + "</name></Item></data_source>" +
        "</Item>",
        "i18n", defaultLanguageCode);

    }

    /// <summary>
    /// Builds the four properties a relationship type needs: indexed source_id and related_id, a
    /// behavior list backed by the cached Item Behavior list, and sort_order. The text contains no
    /// placeholders, so string.Format returns it unchanged.
    /// </summary>
    private static string GetXmlForSpecificPropertiesOfRelationshipItemType(ICacheList cacheList)
    {
      var itemBehaviour = cacheList.GetList("Item Behavior", CriteriaType.Name).Id;
      return string.Format(CultureInfo.InvariantCulture, "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>1</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>source_id</name>" +
        "<data_type>item</data_type>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>1</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>related_id</name>" +
        "<data_type>item</data_type>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>behavior</name>" +
        "<data_type>list</data_type>" +
        "<data_source>" + itemBehaviour + "</data_source>" +
        "<stored_length>64</stored_length>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' action='add' doGetItem='0'>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>sort_order</name>" +
        "<data_type>integer</data_type>" +
        "<readonly>0</readonly>" +
        "</Item>",
        "i18n", "http://www.aras.com/I18N");
    }

    /// <summary>
    /// Builds the three date properties of a versionable type. The caller supplies the attribute
    /// text for each Item element, either the add action or a where clause. {0} is the prefix, {1}
    /// the language code, and {2} to {4} are the attribute strings in order.
    /// </summary>
    private static string GetXmlForSpecificPropertiesOfVersionableItemType(
      string release_dateAttributes,
      string effective_dateAttributes,
      string superseded_dateAttributes,
      ISessionI18nContext sessionI18NContext)
    {
      return string.Format(CultureInfo.InvariantCulture,
        "<Item type='Property' {2}>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>release_date</name>" +
        "<{0}:label xml:lang='{1}'>Release Date</{0}:label>" +
        "<data_type>date</data_type>" +
        "<pattern>short_date_time</pattern>" +
        "<readonly>1</readonly>" +
        "</Item>" +
        "<Item type='Property' {3}>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>effective_date</name>" +
        "<{0}:label xml:lang='{1}'>Effective Date</{0}:label>" +
        "<data_type>date</data_type>" +
        "<pattern>short_date_time</pattern>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "<Item type='Property' {4}>" +
        "<is_required>0</is_required>" +
        "<is_indexed>0</is_indexed>" +
        "<is_keyed>0</is_keyed>" +
        "<is_hidden>1</is_hidden>" +
        "<is_hidden2>1</is_hidden2>" +
        "<name>superseded_date</name>" +
        "<{0}:label xml:lang='{1}'>Superseded Date</{0}:label>" +
        "<data_type>date</data_type>" +
        "<pattern>short_date_time</pattern>" +
        "<readonly>0</readonly>" +
        "</Item>" +
        "",
        "i18n", sessionI18NContext.GetDefaultLanguageCode(), release_dateAttributes, effective_dateAttributes, superseded_dateAttributes);
    }

    /// <summary>
    /// Merges generated definitions into Relationships by property name. New names are imported as
    /// they are. An existing property is replaced by the generated element, after that element
    /// receives the existing id attribute and any child elements it lacks. Example: a request
    /// keyed_name with a label gains nothing it already has, keeps its label, and the generated
    /// is_indexed value wins.
    /// </summary>
    private static void MergePropertyDefinitions(XmlNode relationshipsTag, XmlNode defaultProperties)
    {
      // Team must be the last.
      var team_idProp = defaultProperties.SelectSingleNode("Item[@type='Property'][name='team_id']");
      // RemoveChild then AppendChild moves team_id after every other generated property. The
      // common set AfterAdd always appends supplies this node.
      defaultProperties.RemoveChild(team_idProp);
      defaultProperties.AppendChild(team_idProp);

      var relationshipsTagOwnerDoc = relationshipsTag.OwnerDocument;
      var defaultPropertiesOwnerDoc = defaultProperties.OwnerDocument;

      foreach (XmlNode prop in defaultProperties.SelectNodes("Item"))
      {
        var propElement = (XmlElement)prop;
        var name = BaseXml.GetNodeElement(prop, "name");
        var existingProp = relationshipsTag.SelectSingleNode("Item[@type='Property'][name='" + name + "']");
        if (existingProp == null)
        {
          relationshipsTag.AppendChild(relationshipsTagOwnerDoc.ImportNode(prop, true));
        }
        else
        {
          // The generated element inherits the existing property's id, so the replacement carries
          // that same id.
          RescueNotNullProperty(propElement, (XmlElement)existingProp, "id", XmlNodeType.Attribute);

          // The list comes from existingProp, so appending to propElement does not change it while
          // it is walked.
          var defaultPropChildren = existingProp.SelectNodes("*");
          var childrenCount = defaultPropChildren.Count;
          for (var i = 0; i < childrenCount; i++)
          {
            var prp = defaultPropChildren[i];
            if (propElement.SelectSingleNode(prp.Name) == null)
            {
              propElement.AppendChild(defaultPropertiesOwnerDoc.ImportNode(prp, true));
            }
          }

          // ReplaceChild keeps the existing property's position among the relationships.
          relationshipsTag.ReplaceChild(relationshipsTagOwnerDoc.ImportNode(prop, true), existingProp);
        }
      }
    }

    /// <summary>
    /// Handles only the attribute case. For any other node type, or when the old value is missing
    /// or empty, the new element is left unchanged.
    /// </summary>
    private static void RescueNotNullProperty(XmlElement newElement, XmlElement oldElement, string propName, XmlNodeType type)
    {
      if (type != XmlNodeType.Attribute)
      {
        return;
      }

      var value = oldElement.GetAttribute(propName);
      if (string.IsNullOrEmpty(value))
      {
        return;
      }

      newElement.SetAttribute(propName, value);
    }

    /// <summary>
    /// An empty or missing implementation_type defaults to Table.
    /// </summary>
    private static void Set_implementation_type_BeforeAdd(XmlElement item)
    {
      if (string.IsNullOrEmpty(BaseXml.GetNodeElement(item, "implementation_type")))
      {
        XmlItem.SetItemProperty(item, "implementation_type", ImplementationTypeHelper.ToString(ImplementationType.Table));
      }
    }

    /// <summary>
    /// Applies only when use_src_access is empty. Relationships default to "1", but is_dependent
    /// "1" overrides that with "0", and nothing is written when neither applies. Example:
    /// is_relationship 1 and is_dependent 1 give "0".
    /// </summary>
    private static void Set_use_src_access_BeforeAdd(XmlElement item)
    {
      var isRelationship = GetIsRelationship(item);
      var useSrcAccess = BaseXml.GetNodeElement(item, "use_src_access");
      if (string.IsNullOrEmpty(useSrcAccess))
      {
        if (isRelationship)
        {
          useSrcAccess = "1";
        }
        if (string.Equals(BaseXml.GetNodeElement(item, "is_dependent"), "1", StringComparison.Ordinal))
        {
          useSrcAccess = "0";
        }

        if (!string.IsNullOrEmpty(useSrcAccess))
        {
          XmlItem.SetItemProperty(item, "use_src_access", useSrcAccess);
        }
      }
    }

    /// <summary>
    /// Versionable types with a None discipline get Baseline if they are relationships and
    /// Automatic otherwise, which are values AssertIsValid accepts. Non-versionable types have the
    /// discipline set to null.
    /// </summary>
    private static void Set_versioning_discipline_BeforeAdd(XmlElement item)
    {
      if (GetIsVersionable(item))
      {
        if (GetVersioningDiscipline(item) == VersioningDisciplineType.None)
        {
          var disciplineToSet = GetIsRelationship(item)
            ? VersioningDisciplineType.Baseline
            : VersioningDisciplineType.Automatic;
          XmlItem.SetItemProperty(item, VersioningDisciplinePropertyName, VersioningDisciplineTypeHelper.ToString(disciplineToSet));
        }
      }
      else
      {
        XmlItem.SetItemPropertyNull(item, VersioningDisciplinePropertyName, true);
      }
    }
  }
}
