/*
 * Loads a content type definition with one nested AML get: its linked item type, element types,
 * property types, bindings and permissions. It wraps the result as a DocumentType, then either
 * runs a requested migration action or rebuilds the item types generated from the schema. For
 * non-delete actions, generated types listed in request state are deleted and new implementation
 * types are queued and added. For a delete, every generated element and property type is queued
 * for deletion. The static helpers build the get query as indented AML strings, each calling its
 * children with a deeper indent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core {
    /// <summary>
    ///     Item type based method to manage Content Type schema
    /// </summary>
    internal class CmfSchemaDefinitionHandler : IInternalMethod {
        #region Interface IInternalMethod

        /// <summary>
        /// The order of steps matters. The stored schema is fetched before any change, so the
        /// DocumentType reflects server state. Generated types are then deleted or queued, and the
        /// schema is applied. Views are removed from types about to be re-added. Only after that
        /// are new types added and data migrated.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData) {
            var innovator = new Innovator(_serverConnection);
            // The request item is parsed into a client item so its id, action and method_action
            // attribute can be read.
            XmlElement requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var clientItem = innovator.newItem();
            clientItem.loadAML(requestItem.OuterXml);
            Item serverItem = innovator.newItem();

            // Wraps the content type query, built at indent 2, between "<AML>\n" and "</AML>" on
            // its own line.
            string aml = AmlBegin +
                GetDocumentTypeQuery(IndentSize, clientItem.getID()) + "\n" +
                "</AML>";
            serverItem.loadAML(aml);
            serverItem = serverItem.apply();
            // The applied result is checked before it is wrapped in a DocumentType.
            ItemContext.AssertItem(serverItem);

            var ctx = new ItemObjectContext(innovator);
            var schema = ctx.New<DocumentType>(serverItem);

            var methodAction = clientItem.getAttribute("method_action");

            // A non-empty method_action short-circuits the handler. Only the migration action
            // runs, no generated types are touched, and the client item is returned as the
            // response.
            if (!string.IsNullOrEmpty(methodAction)) {
                schema.ApplyMigrationAction(methodAction, clientItem, _requestState, _database, _securityPermissions);
                XmlHelper.LoadXml(outDom, clientItem.dom.OuterXml);
                return;
            }

            var polymorphicQueue = new PolymorphicQueue();

            // Any action other than "delete" takes the rebuild path.
            if (clientItem.getAction() != "delete") {
                schema.LinkedItemType.CheckUpdateClientEvents(ctx);
                schema.LinkedItemType.CheckUpdateItemActions(ctx);

                // The cast expects request state to already hold a List<string> under the schema's
                // ID. Those type ids are deleted untyped and pruned from the schema's children
                // before the implementation is repopulated.
                var typesToDelete = (List<string>)_requestState[schema.ID];
                if (typesToDelete.Count > 0) {
                    PolymorphicQueue.ApplyUntypedDelete(ctx, typesToDelete);
                    schema.RemoveDeletedChildren(typesToDelete);
                }

                // Fills polymorphicQueue. Its element and property type lists drive the view
                // removal and the add step further down.
                schema.PopulateSchemaImplementation(polymorphicQueue);
            }
            else {
                // A separate queue holds the types to delete, so none of them reaches the later
                // add step that uses polymorphicQueue.
                var pq = new PolymorphicQueue();
                pq.DocumentTypes.Add(schema.LinkedItemType.ID);

                // Before the linked item type is deleted, removes its client events whose method
                // is named cmf_OnShowContainer and its item actions whose related id equals the
                // fixed id.
                schema.LinkedItemType.ClientEvents.Delete(e => e.Method.Name == "cmf_OnShowContainer");
                schema.LinkedItemType.Actions.Delete(a => a.RelatedId == "AC5F2546AF2145158A28047A54577D0A");

                var allDeletedIdTypes = new List<string>();
                // For each element and each of its properties, the generated type id is queued for
                // deletion and recorded. The reference is then cleared, so the schema no longer
                // points at a type being deleted.
                foreach (var element in schema.Elements) {
                    pq.ElementTypes.Add(element.GeneratedType.ID);
                    allDeletedIdTypes.Add(element.GeneratedType.ID);
                    element.GeneratedType = null;
                    // To remove relationship types underneath element types
                    element.Item.setAction("edit");

                    foreach (var property in element.Properties) {
                        pq.PropertyTypes.Add(property.GeneratedType.ID);
                        allDeletedIdTypes.Add(property.GeneratedType.ID);
                        property.GeneratedType = null;
                        // To remove relationship types underneath property types
                        property.Item.setAction("edit");
                    }
                }

                // Deletes all queued types, then prunes the recorded ids from the schema. The
                // linked item type id is queued but not recorded in allDeletedIdTypes.
                pq.Apply(ctx, "delete");
                schema.RemoveDeletedChildren(allDeletedIdTypes);
            }

            // Both branches meet here. The schema is applied with action "skip" after the
            // deletions above and before any new types are added below.
            schema.Apply("skip");

            // Element types come first, then property types. In the delete branch this method adds
            // nothing to polymorphicQueue.
            var typesToMorph = new List<string>();
            typesToMorph.AddRange(polymorphicQueue.ElementTypes);
            typesToMorph.AddRange(polymorphicQueue.PropertyTypes);
            foreach (var itemTypeToMorph in typesToMorph) {
                // The type id is inserted directly into the AML, and View relationships are
                // requested with it.
                var itemTypeToMorphQuery = $"<AML><Item type='ItemType' id='{itemTypeToMorph}' action='get' >" + "<Relationships><Item type='View' action='get'/></Relationships>" + "</Item></AML>";
                var itemTypeToMorphItem = ctx.Innovator.applyAML(itemTypeToMorphQuery).getItemsByXPath(Item.XPathResult + "/Item[@type='ItemType']/Relationships/Item[@type='View']");
                // Only the first View found is removed. The relationship is deleted first, then
                // the item its related_id points to.
                if (itemTypeToMorphItem.getItemCount() != 0) {
                    var viewToDelete = itemTypeToMorphItem.getItemByIndex(0);
                    viewToDelete.apply("delete");
                    viewToDelete.getPropertyItem("related_id").apply("delete");
                }
            }

            // Adds the queued types only after their old views are gone.
            polymorphicQueue.Apply(ctx, "add");

            // Data auto migration runs only for non-delete actions, once the new types exist.
            if (clientItem.getAction() != "delete") {
                schema.ApplyDataAutoMigration(_database, _requestState, _securityPermissions);
            }

            // The response is the client item's XML, not the fetched server item.
            XmlHelper.LoadXml(outDom, clientItem.dom.OuterXml);
        }

        #endregion Interface IInternalMethod

        #region Fields

        /// <summary>
        /// These fields are set once by the constructor and read only in Main.
        /// </summary>
        private readonly IServerConnection _serverConnection;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// A per-request store. Main reads the list of type ids to delete from it by schema ID, and
        /// passes it to the migration calls.
        /// </summary>
        private readonly IContextState _requestState;
        private readonly IDatabase _database;
        private readonly ISecurityPermissions _securityPermissions;

        #endregion

        #region Constructors

        public CmfSchemaDefinitionHandler(IContextState requestState, IDatabase database, IErrorLookup errorLookup, IServerConnection serverConnection,
            ISecurityPermissions securityPermissions) {
            _serverConnection = serverConnection;
            _errorLookup = errorLookup;
            _requestState = requestState;
            _database = database;
            _securityPermissions = securityPermissions;
        }

        #endregion

        #region Consts

        private const string RelationshipsBegin = "<Relationships>\n";
        private const string RelationshipsEnd = "</Relationships>\n";
        /// <summary>
        /// PropertyBegin and PropertyEnd are format templates where {0} is the property name, for
        /// example "&lt;related_id&gt;\n".
        /// </summary>
        private const string PropertyBegin = "<{0}>\n";
        private const string PropertyEnd = "</{0}>\n";
        private const string AmlBegin = "<AML>\n";
        private const string AmlEnd = "</AML>";
        private const string ItemEnd = "</Item>";
        /// <summary>
        /// Each nesting level adds IndentSize (2) spaces of IndentChar.
        /// </summary>
        private const char IndentChar = ' ';
        private const int IndentSize = 2;

        #endregion

        #region Helpers

        #region Get action object AML query

        /// <summary>
        /// Builds the content type get, selecting only linked_item_type and locked_by_id. Traced
        /// with indent 2: the content type Item starts at 2 spaces and the linked_item_type tag at
        /// 4. The ItemType query (child level 2) and the element type query inside Relationships
        /// both start at 6.
        /// </summary>
        private static string GetDocumentTypeQuery(int indent, string id) {

            return new string(IndentChar, indent) +
                String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' id='{1}' action='get' select='{2},{3}' >\n",
                    "cmf_ContentType",
                    id,
                    "linked_item_type",
                    "locked_by_id")

                + new string(IndentChar, indent + IndentSize)
                + String.Format(CultureInfo.InvariantCulture, PropertyBegin, "linked_item_type")
                + GetItemTypeQuery(indent + IndentSize + IndentSize, 2) + "\n"
                + new string(IndentChar, indent + IndentSize)
                + String.Format(CultureInfo.InvariantCulture, PropertyEnd, "linked_item_type")

                + new string(IndentChar, indent + IndentSize)
                + RelationshipsBegin
                + GetDocumentElementQuery(indent + IndentSize + IndentSize) + "\n"
                + new string(IndentChar, indent + IndentSize)
                + RelationshipsEnd

                + new string(IndentChar, indent)
                + ItemEnd;
        }

        /// <summary>
        /// childLevelsToLoad decides which relationships are nested. Its Relationships block sits
        /// IndentSize deeper than the Item tag.
        /// </summary>
        private static string GetItemTypeQuery(int indent, int childLevelsToLoad) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}' >\n",
                       "ItemType",
                       "name",
                       "label",
                       "label_plural",
                       "use_src_access",
                       "enforce_discovery",
                       "is_relationship")
                   + GetItemTypeRelationships(indent, childLevelsToLoad)
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// Level 2 nests RelationshipType, Client Event and Item Action. Level 1 nests Property,
        /// Can Add and Allowed Permission. Level 0 nests nothing. The content type query passes 2,
        /// and RelationshipType passes 2-1=1 for its related item type, so the recursion stops
        /// after two levels.
        /// </summary>
        private static string GetItemTypeRelationships(int indent, int childLevelsToLoad) {
            switch (childLevelsToLoad) {
                case 2:
                    return new string(IndentChar, indent + IndentSize) + RelationshipsBegin
                        + GetRelationshipTypeQuery(indent + IndentSize + IndentSize, (childLevelsToLoad - 1)) + "\n"
                        + GetClientEventsQuery(indent + IndentSize + IndentSize) + "\n"
                        + GetActionsQuery(indent + IndentSize + IndentSize) + "\n"
                        + new string(IndentChar, indent + IndentSize) + RelationshipsEnd;
                case 1:
                    return new string(IndentChar, indent + IndentSize) + RelationshipsBegin
                        + GetPropertyQuery(indent + IndentSize + IndentSize) + "\n"
                        + GetCanAddQuery(indent + IndentSize + IndentSize) + "\n"
                        + GetAllowedPermissionQuery(indent + IndentSize + IndentSize) + "\n"
                        + new string(IndentChar, indent + IndentSize) + RelationshipsEnd;
                case 0:
                    return string.Empty;
            }
            // Reached only for a level outside 0 to 2.
            throw new Exception("Cmf_SchemaDefinitionHandler method has been broken.");
        }

        /// <summary>
        /// Expands relationship_id into its ItemType, loaded one level shallower than the caller.
        /// </summary>
        private static string GetRelationshipTypeQuery(int indent, int childLevelsToLoad) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}' >\n",
                       "RelationshipType",
                       "source_id", "name",
                       "label",
                       "description",
                       "hide_in_all",
                       "relationship_id")
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyBegin, "relationship_id")
                   + GetItemTypeQuery(indent + IndentSize + IndentSize, childLevelsToLoad) + "\n"
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyEnd, "relationship_id")
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// A self-closing leaf with no nested items.
        /// </summary>
        private static string GetPropertyQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}, {7}' />",
                       "Property",
                       "source_id", "name", "label",
                       "data_type", "stored_length",
                       "data_source",
                       "is_required");
        }

        /// <summary>
        /// Can Add entries, with their related Identity expanded.
        /// </summary>
        private static string GetCanAddQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}' >\n",
                       "Can Add",
                       "source_id", "related_id",
                       "can_add")
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyBegin, "related_id")
                   + GetIdentityQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyEnd, "related_id")
                   + new string(IndentChar, indent) + ItemEnd;
        }

        private static string GetIdentityQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}' />",
                       "Identity", "source_id", "name", "description");
        }

        /// <summary>
        /// Allowed Permission entries, with their related Permission expanded.
        /// </summary>
        private static string GetAllowedPermissionQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}' >\n",
                       "Allowed Permission",
                       "source_id", "related_id", "is_default")
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyBegin, "related_id")
                   + GetPermissionQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyEnd, "related_id")
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// Client events with their related Method. Only the name is selected, which is the field
        /// Main matches against cmf_OnShowContainer.
        /// </summary>
        private static string GetClientEventsQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}' >\n",
                       "Client Event",
                       "source_id", "related_id", "client_event")
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyBegin, "related_id")
                   + GetMethodQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize)
                   + String.Format(CultureInfo.InvariantCulture, PropertyEnd, "related_id")
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// Only source and related ids are selected. Main removes actions by RelatedId.
        /// </summary>
        private static string GetActionsQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}' />",
                       "Item Action",
                       "source_id", "related_id");
        }

        private static string GetMethodQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}' />", "Method", "name");
        }

        private static string GetPermissionQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}' />", "Permission",
                       "source_id", "name");
        }

        /// <summary>
        /// Element types, each nesting its property types, bindings and element allowed
        /// permissions. generated_type is selected, and Main reads each element's GeneratedType ID.
        /// </summary>
        private static string GetDocumentElementQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}' >\n",
                       "cmf_ElementType",
                       "source_id", "name", "parent",
                       "generated_type", "default_permission",
                       "sort_order")

                   + new string(IndentChar, indent + IndentSize)
                   + RelationshipsBegin
                   + GetDocumentElementPropertyQuery(indent + IndentSize + IndentSize) + "\n"
                   + GetDocumentElementBindingQuery(indent + IndentSize + IndentSize) + "\n"
                   + GetElementAllowedPermissionQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize)
                   + RelationshipsEnd

                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// Property types, each nesting its allowed permissions. generated_type is selected, and
        /// Main reads each property's GeneratedType ID.
        /// </summary>
        private static string GetDocumentElementPropertyQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}' >\n",
                       "cmf_PropertyType",
                       "source_id", "data_type",
                       "data_length",
                       "name", "generated_type",
                       "default_permission")
                   + new string(IndentChar, indent + IndentSize) + RelationshipsBegin
                   + GetPropertyAllowedPermissionQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize) + RelationshipsEnd
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// Element bindings, each nesting its property bindings.
        /// </summary>
        private static string GetDocumentElementBindingQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}, {5}, {6}, {7}' >\n",
                       "cmf_ElementBinding",
                       "source_id", "tracking_mode", "synchronization_direction",
                       "new_row_mode", "reference_required", "item_delete_behavior",
                       "reference_type")
                   + new string(IndentChar, indent + IndentSize) + RelationshipsBegin
                   + GetDocumentElementPropertyBindingQuery(indent + IndentSize + IndentSize) + "\n"
                   + new string(IndentChar, indent + IndentSize) + RelationshipsEnd
                   + new string(IndentChar, indent) + ItemEnd;
        }

        /// <summary>
        /// A leaf; each property binding comes back without nested items.
        /// </summary>
        private static string GetDocumentElementPropertyBindingQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}, {3}, {4}' />",
                       "cmf_PropertyBinding",
                       "source_id", "read_only",
                       "reference_type_property_id",
                       "property");
        }

        /// <summary>
        /// A leaf selecting only the source and related ids.
        /// </summary>
        private static string GetElementAllowedPermissionQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}' />",
                       "cmf_ElementAllowedPermission",
                       "source_id", "related_id");
        }

        /// <summary>
        /// A leaf selecting only the source and related ids.
        /// </summary>
        private static string GetPropertyAllowedPermissionQuery(int indent) {
            return new string(IndentChar, indent) +
                   String.Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='get' select='{1}, {2}' />",
                       "cmf_PropertyAllowedPermission",
                       "source_id",
                       "related_id");
        }
        #endregion

        #endregion
    }
}
