/*
 * Wraps a cmf_PropertyType item, which is a property type of a document element type, and keeps a
 * generated relationship ItemType in step with it. That generated type has three properties: a
 * "value" of the chosen data type, an "element_reference_id" that points a row at one element
 * instance, and a "cmf_style" text. PopulateSchemaImplementation builds the type and its allowed
 * permissions on the first call and updates its name, permissions and value property on later
 * calls, with CheckDataType validating the data type and length on both paths. The Migration
 * methods then rewrite the existing value rows through the Innovator API and raw SQL when the
 * default permission changes, when the property moves to another parent element, or when it is
 * turned into an element. The _migrationAdditionApplied flag carries state from schema creation to
 * MigrationAddProperty, so value rows are seeded for element instances that already existed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Aras.IOM;
using System.Runtime.Serialization;
using System.Buffers;

namespace Aras.Server.Core
{
    internal class DocumentElementPropertyType : RelationshipItemContext<DocumentElementType>
    {
        /// <summary>
        /// Starts true, so MigrationAddProperty does nothing unless PopulateSchemaImplementation
        /// has just created a generated type or migrationParentDown has cleared the flag.
        /// MigrationAddProperty sets it back to true once the rows are seeded.
        /// </summary>
        private bool _migrationAdditionApplied = true;


        /// <summary>
        /// Parses the stored data_type text into the enum through GetEnumByValue. The setter writes
        /// the enum member name back, so DocumentPropertyDataType.@string is stored as "string".
        /// </summary>
        public DocumentPropertyDataType DataType
        {
            get { return Item.getProperty(Properties.DataType, string.Empty).GetEnumByValue<DocumentPropertyDataType>(string.Empty); }
            set { Item.setProperty(Properties.DataType, value.ToString()); }
        }

        /// <summary>
        /// Returns null when data_length is empty and otherwise parses it with the invariant
        /// culture, so "128" gives 128 and non-numeric text makes int.Parse throw FormatException.
        /// Setting null passes null to setProperty.
        /// </summary>
        public int? DataLength
        {
            get
            {
                string result = Item.getProperty(Properties.DataLength, string.Empty);
                if (string.IsNullOrEmpty(result))
                    return null;
                return int.Parse(result, CultureInfo.InvariantCulture);
            }
            set { Item.setProperty(Properties.DataLength, value.HasValue ? value.ToString() : null); }
        }

        public string Name
        {
            get { return Item.getProperty(Properties.Name, string.Empty); }
            set { Item.setProperty(Properties.Name, value); }
        }

        /// <summary>
        /// These are the English labels of the generated relationship type. For the Name "Title"
        /// they are "CMF Property Title" and "CMF Properties Title".
        /// </summary>
        public string GeneratedLabelSingular => "CMF Property " + Name;

        public string GeneratedLabelPlural => "CMF Properties " + Name;

        public string DefaultPermission
        {
            get { return Item.getProperty(Properties.DefaultPermission, string.Empty); }
            set { Item.setProperty(Properties.DefaultPermission, value); }
        }


        /// <summary>
        /// The owning element type is the source of this relationship item.
        /// </summary>
        public DocumentElementType Element => SourceID;

        /// <summary>
        /// Holds the property's own allowed permissions. The permission logic uses them only when
        /// DefaultPermission is set; otherwise it inherits the element's list.
        /// </summary>
        public RelationshipItemCollection<PropertyAllowedPermission, DocumentElementPropertyType> AllowedPermissions { get; }

        /// <summary>
        /// Looks up the stored generated_type id among the relationship types of the document's
        /// linked ItemType and returns the matching ItemType. It returns null when there is no
        /// element or document, when no id is stored, or when nothing matches. The setter stores
        /// only the id, so the getter finds the type only after its relationship type has been
        /// added to LinkedItemType.RelationshipTypes.
        /// </summary>
        public ItemType GeneratedType
        {
            get
            {
                if (Element == null || Element.Document == null)
                    return null;

                string generatedTypeId = Item.getProperty("generated_type");
                RelationshipType type = null;

                if (!string.IsNullOrEmpty(generatedTypeId))
                {
                    type = Element.Document.LinkedItemType.RelationshipTypes.FirstOrDefault(
                        rel => rel.ItemType.ID == generatedTypeId);
                }

                return type?.ItemType;
            }
            set
            {
                Item.setProperty("generated_type", value?.ID);
            }
        }


        /// <summary>
        /// Binds this wrapper to cmf_PropertyType and creates the allowed-permission collection
        /// over the cmf_PropertyAllowedPermission relationship.
        /// </summary>
        public DocumentElementPropertyType() : base("cmf_PropertyType")
        {
            AllowedPermissions = new RelationshipItemCollection<PropertyAllowedPermission, DocumentElementPropertyType>(this, "cmf_PropertyAllowedPermission");
        }



        /// <summary>
        /// Uses the same lookup as the GeneratedType getter but returns the RelationshipType
        /// itself, which carries the name and labels. It returns null when no generated_type id is
        /// stored or no relationship type matches.
        /// </summary>
        public RelationshipType GetGeneratedTypeRelationship()
        {
            string generatedTypeId = Item.getProperty("generated_type");
            if (string.IsNullOrEmpty(generatedTypeId))
                return null;

            return Element.Document.LinkedItemType.RelationshipTypes.FirstOrDefault(
                r => r.ItemType.ID == generatedTypeId);
        }

        /// <summary>
        /// Checks the data type against the length and returns what the generated value property
        /// should use. String needs a length above zero, and every other type must have no length:
        /// a string with length 0 or null throws, and a non-string type with length 10 throws.
        /// Image maps to an item-typed property with a fixed data source; any other type maps to
        /// its enum name with no data source.
        /// </summary>
        internal CompleteDataType CheckDataType()
        {
            //only check for validity
            if (DataType == DocumentPropertyDataType.@string && !(DataLength != null && DataLength.Value > 0))
                throw new ArgumentException("Data Length must be positive integer value.");

            if (DataType != DocumentPropertyDataType.@string && DataLength != null)
                throw new ArgumentException("Data Length property can be used with data type String only.");

            CompleteDataType res;
            // Image values are stored as an item reference, so the data type becomes "item" and
            // the data source is the fixed id given here.
            if (DataType == DocumentPropertyDataType.image)
            {
                res = new CompleteDataType
                { DataType = "item", DataSource = "8052A558B9084D41B9F11805E464F443" };
            }
            else
            {
                res = new CompleteDataType
                { DataType = DataType.ToString(), DataSource = null };
            }
            return res;
        }

        public override void RebindRecursive(Aras.IOM.Item item)
        {
            base.RebindRecursive(item);
        }

        /// <summary>
        /// Creates the generated relationship type when GeneratedType does not resolve, and edits
        /// it otherwise. Creation adds the type to the document's linked ItemType, switches this
        /// item to edit and queues the new type id in polymorphicQueue.PropertyTypes. The edit path
        /// renames the type, rebuilds its permissions when they differ and refreshes the value
        /// property's data type and length.
        /// </summary>
        public void PopulateSchemaImplementation(PolymorphicQueue polymorphicQueue)
        {
            // New
            if (GeneratedType == null)
            {
                // Validation runs first, so an invalid type and length pair throws before
                // Context.New builds any of the new items.
                var validDataType = CheckDataType();

                // The relationship type and its relationship ItemType both take this property
                // type's Name. The migration methods later create and query value rows under that
                // same name.
                var relationship = Context.New<RelationshipType>("add", rel =>
                   {
                       rel.ID = MethodUtils.NewId();
                       rel.Name = Name;
                       rel.Description = "This was automatically generated for Content Modeling Framework.";
                       rel.HideInAll = true;

                       rel.ItemType = Context.New<ItemType>("add", relItem =>
                        {
                            relItem.Name = Name;
                            relItem.UseSourceAccess = false;
                            relItem.EnforceDiscovery = true;
                            relItem.IsRelationship = true;

                            relItem.Properties.Add(Context.New<Server.Core.CMF.Property>("add", p =>
                            {
                                p.Name = "value";
                                p.Label = "Raw Value";
                                p.DataType = validDataType.DataType;
                                p.DataSource = validDataType.DataSource;
                                // This is null for every type except string, because CheckDataType
                                // rejects a length on those types.
                                p.StoredLength = DataLength;
                                p.IsRequired = false;
                            }));
                            relItem.Properties.Add(Context.New<Server.Core.CMF.Property>("add", p =>
                            {
                                // This field is required: every value row must point at one
                                // element instance by that instance's reference_id, which the
                                // migration methods read and rewrite.
                                p.Name = "element_reference_id";
                                p.Label = "Reference ID of element";
                                p.DataType = "string";
                                p.StoredLength = 32;
                                p.IsRequired = true;
                                p.IsUnique = false;
                            }));
                            relItem.Properties.Add(Context.New<Server.Core.CMF.Property>("add", p =>
                            {
                                p.Name = "cmf_style";
                                p.Label = "cmf_Style";
                                p.DataType = "text";
                                p.IsRequired = false;
                            }));

                            relItem.CanAdd.Add(Context.New<Core.CanAdd>("add", ca => { ca.RelatedId = "A73B655731924CD0B027E4F4D5FCC0A9"; }));
                        });

                       rel.ChangeEnglishLabel(GeneratedLabelSingular, GeneratedLabelPlural);
                   });

                // (1) Element's default permission is always allowed;
                // (2) Default property's permission is always allowed if it's specified explicitly;
                // (3) Always allow effective default property permission.
                string effectiveDefaultPermission = GetEffectivePermission(Element.DefaultPermission, DefaultPermission);

                // Without an explicit property default, the element's allowed list is inherited;
                // with one, only this property's AllowedPermissions count. Example: the element
                // allows A and B with default A and the property has no default, so the type gets
                // A and B with A as the default.
                var allowedPermissions = string.IsNullOrEmpty(DefaultPermission)
                    ? Element.AllowedPermissions.Select(p => p.RelatedId).ToList()
                    : AllowedPermissions.Select(p => p.RelatedId).ToList();

                // The effective default is appended when it is missing, so it always gets a
                // permission row flagged as default.
                if (!allowedPermissions.Contains(effectiveDefaultPermission))
                    allowedPermissions.Add(effectiveDefaultPermission);

                foreach (var permission in allowedPermissions)
                    relationship.ItemType.Permissions.Add(Context.New<AllowedPermission>("add", a =>
                    {
                        a.RelatedId = permission;
                        a.IsDefault = permission == effectiveDefaultPermission;
                    }));

                // Only the id is stored here. GeneratedType resolves through
                // LinkedItemType.RelationshipTypes, so the Add on the next line must run before
                // GeneratedType is read again at the queue step.
                GeneratedType = relationship.ItemType;
                Element.Document.LinkedItemType.RelationshipTypes.Add(relationship);
                
                // Marks this item with the edit action so that the generated_type set above is
                // sent as an edit of this item.
                Item.setAction("edit");

                //after create add also properties for all already created elements
                _migrationAdditionApplied = false;
                // GeneratedType resolves here only because the relationship type was added two
                // steps earlier. The cleared flag lets the MigrationAddProperty call in
                // MigratePermissions seed the rows.
                polymorphicQueue.PropertyTypes.Add(GeneratedType.ID);
            }
            // Edit
            else
            {
                // This is non-null here because GeneratedType has just resolved through the same
                // generated_type lookup.
                var rel = GetGeneratedTypeRelationship();

                // A rename updates the relationship type's name, its ItemType's name and the
                // labels, and marks both items for edit.
                if (rel.Name != Name)
                {
                    rel.Name = Name;
                    rel.ItemType.Name = Name;
                    rel.ChangeEnglishLabel(GeneratedLabelSingular, GeneratedLabelPlural);
                    rel.Item.setAction("edit");
                    rel.ItemType.Item.setAction("edit");
                }

                // (1) Element's default permission is always allowed;
                // (2) Default property permission is always allowed if it's specified explicitly;
                // (3) Always allow effective default property permission.
                string editedDefaultPermission = GetEffectivePermission(Element.DefaultPermission, DefaultPermission);

                // Chooses between the inherited and the explicit list by the same rule as the
                // creation path.
                List<string> editedAllowedPermissions = string.IsNullOrEmpty(DefaultPermission)
                    ? this.Element.AllowedPermissions.Select(p => p.RelatedId).ToList()
                    : AllowedPermissions.Select(p => p.RelatedId).ToList();

                // Edited possible user editions details.
                string oldDefaultPermission = GeneratedType.Permissions.First(p => p.IsDefault).ID;
                var oldAllowedPermissions = GeneratedType.Permissions.Select(p => p.RelatedId).ToList();

                // A rebuild happens when either the default or the list differs. SequenceEqual
                // compares position by position, so the same permissions in a different order also
                // trigger a rebuild.
                if (editedDefaultPermission != oldDefaultPermission ||
                    !oldAllowedPermissions.SequenceEqual(editedAllowedPermissions))
                {
                    if (!editedAllowedPermissions.Contains(editedDefaultPermission))
                        editedAllowedPermissions.Add(editedDefaultPermission);

                    // Every existing permission row is removed and the list is added again, so
                    // only the edited default ends up flagged IsDefault.
                    GeneratedType.Permissions.Delete(p => true);
                    foreach (var permission in editedAllowedPermissions)
                        GeneratedType.Permissions.Add(
                            Context.New<AllowedPermission>("add", a =>
                            {
                                a.RelatedId = permission;
                                a.IsDefault = permission == editedDefaultPermission;
                            }));
                    rel.ItemType.Item.setAction("edit");
                }

                // The data type is re-validated on every edit. Single throws unless the generated
                // type has exactly one property named "value".
                var validDataType = CheckDataType();
                var prop = rel.ItemType.Properties
                    .Single(p => p.Name == "value");

                // DataSource is replaced only when the data type changes, while StoredLength and
                // the edit action are set on every call.
                if (prop.DataType != validDataType.DataType)
                {
                    prop.DataType = validDataType.DataType;
                    prop.DataSource = validDataType.DataSource;
                }

                prop.StoredLength = DataLength;
                prop.Item.setAction("edit");
            }
        }


        /// <summary>
        /// Picks the property permission first, then the element permission, and throws
        /// EmptyPermissionException when both are null or empty. ("E", "") gives "E", and ("E",
        /// "P") gives "P".
        /// </summary>
        private static string GetEffectivePermission(string elementPermission, string propertyPermission)
        {
            if (!string.IsNullOrEmpty(propertyPermission))
                return propertyPermission;

            if (!string.IsNullOrEmpty(elementPermission))
                return elementPermission;

            throw new EmptyPermissionException();
        }

        /// <summary>
        /// Compares the effective default permission before and after the change, moves the
        /// generated type's default when the two differ, and then seeds value rows if a type was
        /// just created. The earlier default_permission of the property is read from RequestState
        /// under this item's ID and the entry is then removed. A second call in the same request
        /// therefore finds no entry and uses oldElementPermission alone.
        /// </summary>
        public void MigratePermissions(IContextState RequestState, string oldElementPermission)
        {
            string defaultPropertyPermission = null;
            if (RequestState.Contains(ID))
            {
                ((Dictionary<string, string>)RequestState[ID]).TryGetValue("default_permission", out defaultPropertyPermission);
                RequestState.Remove(ID);
            }
            var oldPermissionId = GetEffectivePermission(oldElementPermission, defaultPropertyPermission);

            var newPermissionId = GetEffectivePermission(Element.DefaultPermission, DefaultPermission);

            if (oldPermissionId != newPermissionId)
            {
                MigrationChangeDefaultPermission(oldPermissionId, newPermissionId);
            }
            // This runs whether or not the permission changed. It has no effect unless
            // _migrationAdditionApplied was cleared.
            MigrationAddProperty(Element);
        }

        /// <summary>
        /// Clears the flag on the current default row and sets it on the row whose RelatedId is
        /// newPermissionId. When no such row exists, it adds a new row flagged as default.
        /// </summary>
        public void MigrationChangeDefaultPermission(string oldPermissionId, string newPermissionId)
        {
            // First throws InvalidOperationException when no permission row is flagged as default.
            var defaultPermission = this.GeneratedType.Permissions.First(p => p.IsDefault);
            defaultPermission.IsDefault = false;
            defaultPermission.Item.setAction("edit");

            var newPermission = this.GeneratedType.Permissions.FirstOrDefault(p => p.RelatedId == newPermissionId);
            if (newPermission != null)
            {
                newPermission.IsDefault = true;
                newPermission.Item.setAction("edit");
            }
            else
            {
                GeneratedType.Item.setAction("edit");
                GeneratedType.Permissions.Add(Context.New<AllowedPermission>("add",
                    a =>
                    {
                        a.RelatedId = newPermissionId;
                        a.IsDefault = true;
                    }));
            }
        }

        /// <summary>
        /// Creates one empty value row for each existing parentElement instance across all items of
        /// the document's linked type. It fetches every linked item's id together with its
        /// parentElement relationships, selecting only reference_id. For each item it sends a
        /// wrapper that holds one add per instance, keyed by element_reference_id, and an item with
        /// no instances sends nothing. The flag is then set back, so the rows are seeded once per
        /// reset.
        /// </summary>
        public void MigrationAddProperty(DocumentElementType parentElement)
        {
            if (!_migrationAdditionApplied)
            {
                string thisTypeName = parentElement.Document.LinkedItemType.Name;
                string todoTypeName = parentElement.Name;

                var todoTypes = Context.Innovator.newItem(thisTypeName, "get");
                todoTypes.setAttribute("select", "id");
                var childElement = Context.Innovator.newItem(todoTypeName, "get");
                childElement.setAttribute("select", "reference_id");
                todoTypes.addRelationship(childElement);

                todoTypes = todoTypes.apply();
                for (int i = 0; i < todoTypes.getItemCount(); i++)
                {
                    var todoType = todoTypes.getItemByIndex(i);
                    // The "skip" action leaves the parent item itself unchanged and only carries
                    // the nested add relationships.
                    var todoTypeEdit = Context.Innovator.newItem(thisTypeName, "skip");
                    todoTypeEdit.setID(todoType.getID());

                    var childElements = todoType.getRelationships(todoTypeName);
                    int len = childElements.getItemCount();
                    for (int j = 0; j < len; j++)
                    {
                        // Name is also the name of the generated relationship ItemType, so the new
                        // rows are created under that type.
                        var newItem = Context.Innovator.newItem(Name, "add");
                        newItem.setProperty(Properties.ElementReferenceId,
                                childElements.getItemByIndex(j).getProperty("reference_id"));
                        todoTypeEdit.addRelationship(newItem);
                    }
                    if (len > 0)
                        todoTypeEdit.apply();
                }

                _migrationAdditionApplied = true;
            }
        }

        /// <summary>
        /// Moves existing value rows from oldPermissionId to the generated type's current default
        /// permission with one where-scoped edit. A documentId narrows the edit to rows whose
        /// source_id matches it. Single quotes in the ids are doubled inside the where text. For
        /// old "P1" and document "D1" the clause is "([permission_id]='P1') and
        /// ([source_id]='D1')". It throws EmptyPermissionException when no permission row is
        /// flagged as default.
        /// </summary>
        public void MigrationUpdateDefaultPermission(string oldPermissionId, string documentId)
        {
            var defaultPermision = this.GeneratedType.Permissions.FirstOrDefault(p => p.IsDefault);
            if (defaultPermision == null)
                throw new EmptyPermissionException();
            var newPermissionId = defaultPermision.RelatedId;

            // Edit items of existing types under parentElement
            string whereClause =
                string.Format(CultureInfo.InvariantCulture,
                    "[{0}]='{1}'",
                    Properties.PermissionId,
                    oldPermissionId?.Replace("'", "''"));
            if (!string.IsNullOrEmpty(documentId))
            {
                whereClause =
                    string.Format(CultureInfo.InvariantCulture,
                        "({0}) and ([{1}]='{2}')",
                        whereClause,
                        Properties.SourceId,
                        documentId.Replace("'", "''"));
            }

            Item apply = Context.Innovator.newItem(Name, "edit");
            apply.setAttribute("where", whereClause);
            apply.setProperty(Properties.PermissionId, newPermissionId);
            apply.apply();
        }

        /// <summary>
        /// Moves this property type from its current element to newParent and reshapes the value
        /// rows to match. oldPath is consumed from its first entry on, and each step lifts rows
        /// from an element up to its Parent. The walk stops at the first element that newPath
        /// shares, or empties the table once it passes the root. The new-only part of newPath is
        /// then walked downward one level at a time, and finally the cmf_PropertyType row's
        /// source_id is updated with parameterized SQL.
        /// </summary>
        public void MigrationChangeParent(DocumentElementType newParent, IDatabase database)
        {
            InnovatorDatabase innDB = database.InnDatabase;
            List<DocumentElementType> oldPath = this.Element.ElementsPath;
            List<DocumentElementType> newPath = newParent.ElementsPath;

            DocumentElementType newParentElement = this.Element;
            foreach (DocumentElementType currentElement in oldPath)
            {
                // At the first element both paths share, the rows already sit on a level that the
                // new path contains, so lifting stops there.
                if (newPath.Contains(currentElement))
                    break;

                // Records where the rows end up after this step, so the downward pass starts from
                // it. Past the root it becomes null, and migrationParentDown then seeds rows
                // instead of moving them.
                newParentElement = currentElement.Parent;

                if (currentElement.Parent != null)
                {
                    migrationParentUp(currentElement.Name, currentElement.Parent.Name, item => item.apply());
                }
                else
                {
                    // Above the root there is no element instance left to hold the rows, so the
                    // generated type's table is emptied.
                    string curTable = database.GenerateTableName(GeneratedType.Name);
                    migrationParentClear(innDB, curTable);
                    break;
                }
            }

            // Keeps only the elements that are not on the old path and reverses them, so the pass
            // runs from the shared level down to newParent.
            newPath.RemoveAll(e => oldPath.Contains(e));
            newPath.Reverse();
            foreach (DocumentElementType element in newPath)
            {
                migrationParentDown(newParentElement, element);
                newParentElement = element;
            }

            // The ids go in as parameters; only the table and column names are formatted into the
            // SQL text.
            var editParams = new InnovatorDBCommandParameterCollection
                                 {
                                     { "@sourceId", InnovatorDataType.item_, newParent.ID },
                                     { "@id", InnovatorDataType.item_, this.ID }
                                 };
            innDB.ExecuteSQL(
                string.Format(CultureInfo.InvariantCulture,
                              "update {0} set {1}=@sourceId where {2}=@id",
                              database.InnDatabase.QuoteName(database.GenerateTableName("cmf_PropertyType")),
                              Properties.SourceId,
                              Properties.Id),
                editParams);
        }

        /// <summary>
        /// Deletes every row of the named table with raw SQL, quoting the name through QuoteName.
        /// </summary>
        private static void migrationParentClear(InnovatorDatabase database, string thisTableName)
        {
            // Remove all records (because there are no roots anymore)
            database.ExecuteSQL(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "delete from {0}",
                        database.QuoteName(thisTableName)));
        }

        /// <summary>
        /// Lifts value rows from element oldParentName up to its parent newParentName. It first
        /// maps each child reference_id to its parent_reference_id per document. It then repoints
        /// the first row that maps to each parent and deletes any later row that maps to the same
        /// parent. Finally it adds empty rows for parent instances that received none. Example:
        /// children c1 and c2 under p1 in document D, so c1's row moves to p1, c2's row is deleted,
        /// and a childless p2 gets a new empty row. Every request goes through applyFunction.
        /// </summary>
        internal void migrationParentUp(string oldParentName, string newParentName, Func<Item, Item> applyFunction)
        {
            //one to one relationship so add new properties to old parent and then delete property from property type

            //ged property list grouped by source ids
            Item innReq = Context.Innovator.newItem(oldParentName, "get");
            innReq.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                Properties.Id,
                Properties.SourceId,
                Properties.ReferenceId,
                Properties.ParentReferenceId));
            innReq = applyFunction.Invoke(innReq);

            // The map is keyed by document id and leads to a map from child reference_id to parent
            // reference_id.
            var referenceIds = new Dictionary<string, Dictionary<string,string>>();
            for (int i = 0; i < innReq.getItemCount(); i++)
            {
                var currentItem = innReq.getItemByIndex(i);
                string documentId = currentItem.getProperty(Properties.SourceId);
                Dictionary<string, string> documentReferenceIds;
                if (!referenceIds.TryGetValue(documentId, out documentReferenceIds))
                {
                    documentReferenceIds = new Dictionary<string, string>();
                    referenceIds[documentId] = documentReferenceIds;
                }
                documentReferenceIds[currentItem.getProperty(Properties.ReferenceId)] = currentItem.getProperty(Properties.ParentReferenceId);
            }

            //get property values
            Item deleteProperties = Context.Innovator.newItem(Name, "get");
            deleteProperties.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}",
                Properties.Id,
                Properties.SourceId,
                Properties.ElementReferenceId));
            deleteProperties = applyFunction.Invoke(deleteProperties);

            //delete properties which have the same id
            //do not care about user log permissions, because properties can't be deleted, this can run only on migration
            var deleteDict = new Dictionary<string, List<string>>();
            for (var i = 0; i < deleteProperties.getItemCount(); i++)
            {
                var currentItem = deleteProperties.getItemByIndex(i);
                string documentId = currentItem.getProperty(Properties.SourceId);
                // Finds the parent instance of this row's element within the same document.
                string newReferenceId = referenceIds[documentId][currentItem.getProperty(Properties.ElementReferenceId)];
                List<string> alreadyAdded;
                if (!deleteDict.TryGetValue(documentId, out alreadyAdded))
                {
                    alreadyAdded = new List<string>();
                    deleteDict[documentId] = alreadyAdded;
                }
                // The first row for each parent keeps its value and only gets the new reference,
                // so one row per parent instance and document remains.
                if (!alreadyAdded.Contains(newReferenceId))
                {
                    //save new reference_id
                    Item saveProperty = Context.Innovator.newItem(Name, "edit");
                    saveProperty.setID(currentItem.getID());
                    saveProperty.setProperty(Properties.ElementReferenceId,
                            newReferenceId);
                    applyFunction.Invoke(saveProperty);
                    alreadyAdded.Add(newReferenceId);
                }
                else
                {
                    Item deleteCurrent = Context.Innovator.newItem(Name, "delete");
                    deleteCurrent.setID(currentItem.getID());
                    applyFunction.Invoke(deleteCurrent);
                }
            }

            //list of the documents and their element reference ids
            Item innBase = Context.Innovator.newItem(newParentName, "get");
            innBase.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                Properties.Id,
                Properties.SourceId,
                Properties.ReferenceId,
                Properties.ParentReferenceId));
            innBase = applyFunction.Invoke(innBase);

            for (int i = 0; i < innBase.getItemCount(); i++)
            {
                var currentItem = innBase.getItemByIndex(i);
                string sourceId = currentItem.getProperty(Properties.SourceId);

                List<string> addedReferenceIds;
                // A parent instance that received no lifted row gets a new empty row.
                if (!deleteDict.TryGetValue(sourceId, out addedReferenceIds) ||
                    !addedReferenceIds.Contains(currentItem.getProperty(Properties.ReferenceId)))
                {
                    Item result = Context.Innovator.newItem(Name, "add");
                    result.setProperty(Properties.ElementReferenceId, currentItem.getProperty(Properties.ReferenceId));
                    result.setProperty(Properties.SourceId, currentItem.getProperty(Properties.SourceId));
                    applyFunction.Invoke(result);
                }
            }
        }

        /// <summary>
        /// Pushes value rows one level down from oldParent to its child element newParent. A row
        /// whose instance has children is copied, with its value, style and permission, to each
        /// child and then deleted. A row whose instance has no child gets a new child instance
        /// created for it, with empty rows for each property type of newParent, and is repointed to
        /// that instance. With no oldParent, empty rows are seeded through MigrationAddProperty.
        /// </summary>
        private void migrationParentDown(DocumentElementType oldParent, DocumentElementType newParent)
        {
            //one to one relationship so add new properties to old parent and then delete property from property type
            IDictionary<string, List<string>> referenceIds = new StringDictionaryWithNullKey<List<string>>();
            if (oldParent != null)
            {
                Item innOld = Context.Innovator.newItem(oldParent.Name, "get");
                innOld.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    Properties.Id,
                    Properties.SourceId,
                    Properties.ReferenceId,
                    Properties.ParentReferenceId));
                innOld = innOld.apply();
                for (int i = 0; i < innOld.getItemCount(); i++)
                {
                    var currentItem = innOld.getItemByIndex(i);
                    // Every oldParent instance gets an empty list, so an instance without children
                    // is still found by the lookup below.
                    referenceIds[currentItem.getProperty(Properties.ReferenceId)] = new List<string>();
                }

                Item innNew = Context.Innovator.newItem(newParent.Name, "get");
                innNew.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                    Properties.Id,
                    Properties.SourceId,
                    Properties.ReferenceId,
                    Properties.ParentReferenceId));
                innNew = innNew.apply();
                for (int i = 0; i < innNew.getItemCount(); i++)
                {
                    var currentItem = innNew.getItemByIndex(i);
                    // Each newParent instance is added to the list of the oldParent instance it
                    // points at.
                    referenceIds[currentItem.getProperty(Properties.ParentReferenceId)].
                        Add(currentItem.getProperty(Properties.ReferenceId));
                }

                Item migrationProperties = Context.Innovator.newItem(Name, "get");
                migrationProperties.setAttribute("select", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",
                    Properties.Id,
                    Properties.SourceId,
                    Properties.ElementReferenceId,
                    Properties.Value,
                    Properties.CmfStyle,
                    Properties.PermissionId));
                migrationProperties = migrationProperties.apply();
                for (int i = 0; i < migrationProperties.getItemCount(); i++)
                {
                    var currentItem = migrationProperties.getItemByIndex(i);
                    string sourceId = currentItem.getProperty(Properties.SourceId);
                    string valu = currentItem.getProperty(Properties.Value);
                    string cmfStyle = currentItem.getProperty(Properties.CmfStyle);
                    string permission = currentItem.getProperty(Properties.PermissionId);
                    List<string> oldParentsIds = referenceIds[currentItem.getProperty(Properties.ElementReferenceId)];
                    // The row's instance has children, so the row is copied to each child in one
                    // AML batch and the original is then deleted.
                    if(oldParentsIds.Count > 0)
                    {

                        var amlData = new System.Text.StringBuilder();
                        amlData.AppendWindowsLine("<AML>");
                        foreach (string oldParentReferenceId in oldParentsIds)
                        {
                            Item createChild = Context.Innovator.newItem(Name, "add");
                            createChild.setProperty(Properties.SourceId, sourceId);
                            createChild.setProperty(Properties.ElementReferenceId, oldParentReferenceId);
                            createChild.setProperty(Properties.Value, valu);
                            createChild.setProperty(Properties.CmfStyle, cmfStyle);
                            createChild.setProperty(Properties.PermissionId, permission);
                            amlData.Append(createChild.node.OuterXml);
                        }
                        amlData.AppendWindowsLine("</AML>");
                        Context.Innovator.applyAML(amlData.ToString());

                        Item deleteProperty = Context.Innovator.newItem(Name, "delete");
                        deleteProperty.setID(currentItem.getID());
                        deleteProperty.apply();
                    }
                    else
                    {
                        // No child instance exists yet, so a newParent instance is created under
                        // the row's instance with a fresh reference_id.
                        string newRefId = MethodUtils.NewId();
                        Item newChildElement = Context.Innovator.newItem(newParent.Name, "add");
                        newChildElement.setProperty(Properties.SourceId, sourceId);
                        newChildElement.setProperty(Properties.ReferenceId, newRefId);
                        newChildElement.setProperty(Properties.ParentReferenceId, currentItem.getProperty(Properties.ElementReferenceId));
                        newChildElement.apply();

                        //then add property for each new child element, but from the according child property type
                        var amlData = new System.Text.StringBuilder();
                        amlData.AppendWindowsLine("<AML>");
                        // Each property type of newParent gets an empty row for the new instance,
                        // all sent in one AML batch.
                        foreach (DocumentElementPropertyType prop in newParent.Properties)
                        {
                            Item createChild = Context.Innovator.newItem(prop.Name, "add");
                            createChild.setProperty(Properties.SourceId, sourceId);
                            createChild.setProperty(Properties.ElementReferenceId, newRefId);
                            amlData.Append(createChild.node.OuterXml);
                        }
                        amlData.AppendWindowsLine("</AML>");
                        Context.Innovator.applyAML(amlData.ToString());

                        //and reatach this property to newly created element
                        Item changeProperty = Context.Innovator.newItem(Name, "edit");
                        changeProperty.setID(currentItem.getID());
                        changeProperty.setProperty(Properties.ElementReferenceId, newRefId);
                        changeProperty.apply();
                    }
                }
            }
            else
            {
                // There is no level to move rows from, so the flag is cleared and
                // MigrationAddProperty seeds one empty row per newParent instance.
                _migrationAdditionApplied = false;
                MigrationAddProperty(newParent);
            }
        }

        /// <summary>
        /// Turns this property into a new child element named "Element " plus Name under the
        /// current element and then moves the property under it. The new element inherits this
        /// property's DefaultPermission when one is set. It stays in Document.Elements while its
        /// cmf_ElementType row is written through a cmf_ContentType edit and MigrationChangeParent
        /// runs, and is removed from that collection at the end.
        /// </summary>
        public void MigrationConvertToElement(IDatabase database)
        {
            DocumentElementType root = Context.New<DocumentElementType>("add", (a) =>
            {
                a.Name = "Element " + Name;
                //relink it to parent
                a.Parent = Element;
            });
            if (!string.IsNullOrEmpty(DefaultPermission))
                root.DefaultPermission = DefaultPermission;

            //create new element from property
            Element.Document.Elements.Add(root);
            // The document is edited with the action that GetEditActionWithoutLockChange gives.
            // The new element type is added as its relationship with root's id, so the stored row
            // matches root.ID.
            var ct = Context.Innovator.newItem("cmf_ContentType", Element.Document.GetEditActionWithoutLockChange());
            ct.setID(Element.Document.ID);

            var et = Context.Innovator.newItem("cmf_ElementType", "add");
            et.setID(root.ID);
            et.setProperty(Properties.Name, root.Name);
            et.setProperty(Properties.Parent, root.Parent.ID);
            if (!string.IsNullOrEmpty(root.DefaultPermission))
                et.setProperty(Properties.DefaultPermission, root.DefaultPermission);

            ct.addRelationship(et);
            ct.apply();

            MigrationChangeParent(root, database);
            Element.SetCorrectSortOrder();

            Element.Document.Elements.Remove(root);
        }

        /// <summary>
        /// For the Name "Title" this gives: Property type "Title".
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Property type \"{0}\".", Name);
        }

        #region Nested Types

        /// <summary>
        /// Column names of the property type item, of the element items and of the generated value
        /// rows that this class reads and writes.
        /// </summary>
        private static class Properties
        {
            public const string Id = "id";
            public const string Name = "name";
            public const string SourceId = "source_id";
            public const string DataType = "data_type";
            public const string DataLength = "data_length";
            public const string DefaultPermission = "default_permission";
            public const string Parent = "parent";
            public const string ReferenceId = "reference_id";
            public const string ParentReferenceId = "parent_reference_id";
            public const string ElementReferenceId = "element_reference_id";
            public const string Value = "value";
            public const string CmfStyle = "cmf_style";
            public const string PermissionId = "permission_id";
        }

        /// <summary>
        /// Thrown when neither the property nor its element has a default permission, and when the
        /// generated type has no permission row flagged as default.
        /// </summary>
        [Serializable]
        public class EmptyPermissionException : Exception
        {
            protected EmptyPermissionException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
            {
            }

            public EmptyPermissionException()
                : base("Document Element Property haven't got default permission.")
            {
            }

            public EmptyPermissionException(string message)
                : base(message)
            {
            }

            public EmptyPermissionException(string message, Exception ex)
                : base(message, ex)
            {
            }
        }

        /// <summary>
        /// Holds the data type name and optional data source that CheckDataType returns for the
        /// generated value property. DataSource is null except for image.
        /// </summary>
        internal struct CompleteDataType
        {
            public string DataType;
            public string DataSource;
        }

        #endregion

    }
}
