/*
 * Runs before an item type update is saved. It merges the incoming item XML with the values read
 * from the database, rejects unsupported versioning combinations, and then applies the schema side
 * effects of the change. A new name renames the instance table, rewrites the ITEMTYPE row (and the
 * RelationshipType row for relationships) and recreates the secured and token-protected functions.
 * A flip of is_relationship adds or removes relationship system properties through the mediator,
 * and a flip of is_versionable adds or deletes the date properties and the versioning column,
 * constraint and index. Renaming runs first, so the later table changes target the new table name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    /// <summary>
    /// Mediator handler with no result that reports failure only by throwing. It edits action.Item
    /// in place, so the caller sees the nulled versioning discipline and any appended
    /// Relationships.
    /// </summary>
    internal sealed class ExecuteItemTypeBeforeUpdateEventHandler : Aras.Mediator.IActionHandler<ExecuteItemTypeBeforeUpdateEvent>
    {
        private readonly ISessionI18nContext _sessionI18NContext;
        private readonly Aras.Mediator.IActionProcessor _actionProcessor;
        private readonly IDatabase _db;
        private readonly Aras.Server.Core.Abstractions.Internal.IPermissions _permissions;
        private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
        private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly ICache _сache;
        private readonly Aras.Server.Core.Abstractions.Internal.IDelete _deleteItem;
        private readonly Aras.Server.Core.Abstractions.Internal.IGetItem _getItem;
        private readonly Aras.Server.Core.Abstractions.Internal.IGuidModule _guid;

        #region Constructors
        public ExecuteItemTypeBeforeUpdateEventHandler(ISessionI18nProvider sessionI18NProvider, Aras.Mediator.IActionProcessor actionProcessor, IDatabase db, Aras.Server.Core.Abstractions.Internal.IPermissions permissions, ITokenProtectedFunctions tokenProtectedFunctions, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup, ICache сache, Aras.Server.Core.Abstractions.Internal.IDelete deleteItem, Aras.Server.Core.Abstractions.Internal.IGetItem getItem, Aras.Server.Core.Abstractions.Internal.IGuidModule guid)
        {
            // The i18n context is taken from the provider once here and later handed to the class
            // structure handler.
            _sessionI18NContext = sessionI18NProvider.GetSessionI18nContext();
            _actionProcessor = actionProcessor;
            _db = db;
            _permissions = permissions;
            _tokenProtectedFunctions = tokenProtectedFunctions;
            _errorLookup = errorLookup;
            _сache = сache;
            _deleteItem = deleteItem;
            _getItem = getItem;
            _guid = guid;
        }
        #endregion

        /// <summary>
        /// Each flag and name is resolved the same way: a value present in the incoming item wins,
        /// otherwise the stored value is used. The stored values are kept as well, because most
        /// branches below fire only when the two differ.
        /// </summary>
        public void Invoke(ExecuteItemTypeBeforeUpdateEvent action)
        {
            XmlElement item = action.Item;
            UpdatedItemInfoFromDb itemInfoFromDb = action.ItemInfoFromDb;
            // The stored info must be the item type variant; any other type fails this cast with
            // InvalidCastException before anything is changed.
            var itemInfo = (Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate.UpdatedItemTypeInfoFromDb)itemInfoFromDb;
            string name = itemInfo.name;
            string instance_data = itemInfo.instance_data;
            string implementationTypeFromDB = itemInfo.implementation_type;
            bool isRelationshipFromDB = itemInfo.is_relationship;
            bool isVersionableFromDB = itemInfo.is_versionable;

            string implementationType = BaseXml.GetNodeElement(item, "implementation_type") ?? implementationTypeFromDB;

            // Presence, not value, decides here. An is_relationship element holding anything but
            // 1, even empty, turns the flag off although the stored value is true.
            bool isRelationship = (XmlItem.ItemPropertyExists(item, "is_relationship"))
                ? Helper.GetIsRelationship(item)
                : isRelationshipFromDB;

            bool isVersionable = (XmlItem.ItemPropertyExists(item, "is_versionable"))
                ? Helper.GetIsVersionable(item)
                : isVersionableFromDB;
            // The request's own discipline is discarded for non-versionable types before the
            // discipline is resolved below.
            if (!isVersionable)
                //Versioning discipline is None for not versionable Item Type
                XmlItem.SetItemPropertyNull(item, Helper.VersioningDisciplinePropertyName, true);

            var versioningDiscipline = (XmlItem.ItemPropertyExists(item, Helper.VersioningDisciplinePropertyName))
                ? Helper.GetVersioningDiscipline(item)
                : itemInfo.versioning_discipline;

            // Throws NotImplementedException for an unsupported combination before any table or
            // row is touched.
            new Versioning.CombinationOfIsVersionableIsRelationshipVersioningDiscipline
            {
                IsRelationship = isRelationship,
                IsVersionable = isVersionable,
                VersioningDiscipline = versioningDiscipline,
            }.AssertIsValid();

            // Starts as the stored table name and is replaced by the generated name when the item
            // type is renamed, so the versioning steps below alter the table under its current
            // name.
            string currentInstanceData = instance_data;
            string instancedataTablename;

            string itemTypeID = itemInfoFromDb.id;
            InnovatorDatabase db = this._db.InnDatabase;

            string itemTypeName = BaseXml.GetNodeElement(item, "name") ?? name;
            // The comparison is ordinal and case-sensitive, so changing only the letter case of
            // the name also counts as a rename.
            if (Operators.CompareString(itemTypeName, name, TextCompare: false) != 0)
            {
                // Example: a new name of My Part gives the table name MY_PART.
                string tableName = Helper.GenerateTableName(itemTypeName);
                currentInstanceData = tableName;
                try
                {
                    // Renaming the table and dropping the functions built for the old name share
                    // one try block. Any failure in them is rethrown as a general server fault
                    // whose detail carries the original exception message.
                    db.RenameTable(instance_data, tableName);
                    // Non-polymorphic types drop the secured function named by their permission's
                    // InstanceData; polymorphic ones drop the function named after the old table.
                    // The token-protected function is dropped by the old table name in both cases.
                    if (!string.Equals("polymorphic", implementationType, StringComparison.Ordinal))
                    {
                        var itemTypePermission = this._permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeID);
                        this._permissions.ItemTypePermissionController.DropSecuredFunction(itemTypePermission.InstanceData, true);
                    }
                    else
                    {
                        this._permissions.ItemTypePermissionController.DropSecuredFunction(instance_data, true);
                    }
                    this._tokenProtectedFunctions.DropTokenProtectedFunction(instance_data);
                }
                catch (Exception ex)
                {
                    string serverErrorString = this._errorLookup.Lookup("BeforeItemTypeUpdate_InternalErrorRenameFailed");
                    var faultDetail = BaseXml.CreateNewXMLDocument();
                    Soap.SetErrorMessage(faultDetail, FaultCodes.Aras_GeneralServerFault, serverErrorString, "UpdateItem: BeforeItemTypeUpdate: Renaming failed (" + ex.Message + ")");
                    throw new InnovatorServerException(faultDetail);
                }

                instancedataTablename = db.GetTableName("ITEMTYPE");
                // The table name comes from the database helper while the new values go in as
                // parameters. The row's name and instance_data are set in one statement, so they
                // change together.
                string sql_stmt = " UPDATE " + instancedataTablename + " SET instance_data = @newTableName, name = @newName " + " WHERE id = @id";

                InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection{
                    {"@id", InnovatorDataType.item_, itemTypeID},
                    {"@newTableName", InnovatorDataType.string_, tableName},
                    {"@newName", InnovatorDataType.string_, itemTypeName}
                };
                db.ExecuteSQL(sql_stmt, parameters);

                // Uses the stored flag, so the RelationshipType row is renamed only when the type
                // was already a relationship before this update, even if the same request turns
                // that off.
                if (isRelationshipFromDB)
                {
                    string rTypeTablename = db.GetTableName("RELATIONSHIPTYPE");
                    sql_stmt = " UPDATE " + rTypeTablename + " SET name = @newName " + " WHERE relationship_id = @id";
                    parameters.Clear();
                    parameters.Add("@newName", InnovatorDataType.string_, itemTypeName);
                    parameters.Add("@id", InnovatorDataType.item_, itemTypeID);
                    db.ExecuteSQL(sql_stmt, parameters);

                    sql_stmt = " SELECT id " + " FROM " + rTypeTablename + " WHERE relationship_id = @id ";
                    parameters.Clear();
                    parameters.Add("@id", InnovatorDataType.item_, itemTypeID);

                    // Reads the id of the RelationshipType row just renamed so that its cached
                    // copy, which still holds the old name, can be cleared.
                    var id = ((Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet)db.ExecuteSelectCommand(sql_stmt, parameters)).GetValue<string>("id");
                    this._сache.ClearCachedItemById("RelationshipType", id);
                }

                // Polymorphic types get no functions recreated here. For the others, the cached
                // item type is cleared first; then the permission is fetched again and both
                // functions are rebuilt for it.
                if (!string.Equals("polymorphic", implementationType, StringComparison.Ordinal))
                {
                    this._сache.ClearCachedItemById("ItemType", itemTypeID);
                    var itemTypePermission = this._permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeID);
                    this._permissions.ItemTypePermissionController.CreateSecuredFunction(itemTypePermission);
                    this._tokenProtectedFunctions.CreateTokenProtectedFunction(itemTypePermission);
                }
            }

            if (isRelationship != isRelationshipFromDB)
            {
                // Stored true with new false removes the relationship-specific system properties.
                // Stored false with new true adds them, passing the item and its possibly new
                // name.
                if (isRelationshipFromDB && !isRelationship)
                {
                    this._actionProcessor.Process(new BeforeUpdate.DeleteRelationshipSpecificSystemProperties(Id: itemTypeID));
                }
                else if (!isRelationshipFromDB & isRelationship)
                {
                    this._actionProcessor.Process(new BeforeUpdate.AddRelationshipSpecificSystemProperties(Item: item, Id: itemTypeID, Name: itemTypeName));
                }
            }

            if (isVersionable != isVersionableFromDB)
            {
                //This is complex XML based updated operation
                //We should update the tables, permissions, functions, xml document
                //The version dates relationship specific 'Properties' should be added/updated/deleted depending on a situation ("is_versionable" property was updated)
                string query = "<augment xmlns:" + "i18n" + "='" + "http://www.aras.com/I18N" + "'>" + this._actionProcessor.Process(new Properties.GetXmlForSpecificPropertiesOfVersionableItemType(Release_dateAttributes: "where=\"source_id='" + itemTypeID + "' AND name='release_date'\"", Effective_dateAttributes: "where=\"source_id='" + itemTypeID + "' AND name='effective_date'\"", Superseded_dateAttributes: "where=\"source_id='" + itemTypeID + "' AND name='superseded_date'\"")) + "</augment>";
                XmlDocument doc = BaseXml.CreateNewXMLDocument();
                doc.LoadXml(query);
                XmlNodeList xmlNodeList = doc.DocumentElement.SelectNodes("Item");

                string versionActionOperation = string.Empty;
                // Turning versioning off: each selected Item is copied into one reusable document,
                // which LoadXml replaces on every pass, and is deleted on its own.
                if (isVersionableFromDB && !isVersionable)
                {
                    var versionedItem = BaseXml.CreateNewXMLDocument();
                    versionActionOperation = "delete";
                    foreach (XmlElement xe in xmlNodeList)
                    {
                        versionedItem.LoadXml(xe.OuterXml);
                        this._deleteItem.DeleteItem(versionedItem);
                    }
                }
                else if (!isVersionableFromDB & isVersionable)
                {
                    versionActionOperation = "add";
                    XmlNode relationships = Helper.GetOrCreateRelationshipsTag(item);
                    foreach (XmlElement xe in xmlNodeList)
                    {
                        xe.SetAttribute("action", "merge");
                        //We can not use relationships.AppendChild(xe) because it will move xe from doc. 
                        //So we call relationships.AppendChild(relationships.OwnerDocument.ImportNode(xe, true)).
                        relationships.AppendChild(relationships.OwnerDocument.ImportNode(xe, true));
                    }
                }

                // Table, constraint and index changes are skipped for polymorphic types. Inside
                // this block one of the two branches above always ran, because the stored and new
                // flags differ.
                if (!string.Equals("polymorphic", implementationType, StringComparison.Ordinal))
                {
                    var itemTypePermission = this._permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeID);
                    if (string.Equals(versionActionOperation, "add", StringComparison.Ordinal))
                    {
                        // Adding versioning: a nullable uniqueness helper column is added before
                        // the helper is set up from the unique constraint, followed by the version
                        // unique constraint and an index on config_id and is_current. Example:
                        // table MY_PART gets index IX_MY_PART_Config_Id_Is_Current. The secured
                        // module is rebuilt afterwards, and the token-protected one only when the
                        // permission is token protected.
                        var uniqueness_helper_column = new InnovatorDBColumn("ARAS:UNIQUENESS_HELPER", InnovatorDataType.item_);
                        uniqueness_helper_column.Nullable = true;
                        this._db.InnDatabase.AddColumn(currentInstanceData, uniqueness_helper_column);
                        this._db.InnDatabase.AddUniquenessHelperFromUniqueConstraint(currentInstanceData);
                        this._db.InnDatabase.AddVersionUniqueConstraint(currentInstanceData);

                        this._db.InnDatabase.AddIndex(new DBIndexInfo()
                        {
                            TableName = currentInstanceData,
                            IndexColumnNames = new List<string>() { "config_id", "is_current" },
                            IndexName = "IX_" + currentInstanceData + "_Config_Id_Is_Current"
                        });
                        this._db.InnDatabase.RebuildSqlModule(currentInstanceData, "secured");
                        if (itemTypePermission.IsTokenProtected)
                            this._db.InnDatabase.RebuildSqlModule(currentInstanceData, "tokenprotected");
                    }
                    else if (string.Equals(versionActionOperation, "delete", StringComparison.Ordinal))
                    {
                        // Removing versioning undoes the same pieces. It detaches the helper from
                        // the unique constraint before dropping its column, and removes the index
                        // by the same generated name.
                        this._db.InnDatabase.DropUniquenessHelperFromUniqueConstraint(currentInstanceData);
                        this._db.InnDatabase.DropColumn(currentInstanceData, "ARAS:UNIQUENESS_HELPER");
                        this._db.InnDatabase.DropVersionUniqueConstraint(currentInstanceData);

                        this._db.InnDatabase.RemoveIndex(new DBIndexInfo()
                        {
                            TableName = currentInstanceData,
                            IndexName = "IX_" + currentInstanceData + "_Config_Id_Is_Current"
                        });
                        this._db.InnDatabase.RebuildSqlModule(currentInstanceData, "secured");
                        if (itemTypePermission.IsTokenProtected)
                            this._db.InnDatabase.RebuildSqlModule(currentInstanceData, "tokenprotected");
                    }
                }
            }

            // Runs only when class_structure is in the request. It updates class_path for
            // Property, ItemType Life Cycle and Can Add, and form_classification for View, then
            // updates the item type's instances.
            if (XmlItem.ItemPropertyExists(item, "class_structure"))
            {
                var classStructureUpdateHandler = new BeforeUpdate.ItemTypeClassStructureUpdateHandler(_getItem, _db, _guid, _errorLookup, item, _sessionI18NContext);

                classStructureUpdateHandler.UpdateClassification("Property", "class_path");
                classStructureUpdateHandler.UpdateClassification("ItemType Life Cycle", "class_path");
                classStructureUpdateHandler.UpdateClassification("Can Add", "class_path");
                classStructureUpdateHandler.UpdateClassification("View", "form_classification");
                classStructureUpdateHandler.UpdateInstancesOfItem();
            }
        }
    }
}
