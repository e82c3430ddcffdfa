/*
 * Finishes the setup of a newly added ItemType. It first runs the default after-add step, then
 * builds an <augment> XML of system Property definitions, chosen by the polymorphic, relationship
 * and versionable flags. It merges these into the item's Relationships, writes the generated table
 * name into the ItemType row and creates that table. A helper column is added for non-polymorphic
 * versionable types. It then reorders the relationships so system properties come first, and
 * registers a secured function for the type. The merge must precede the reordering, and the
 * ItemType row is updated before its table is created.
 */
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.AccessControl.RoleBased;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.Default;
using Aras.Server.Core.MetaData.ItemType.Events.ItemType.Properties;

namespace Aras.Server.Core.MetaData.ItemType.Events.ItemType
{
    internal sealed class ExecuteItemTypeAfterAddEventHandler : IActionHandler<ExecuteItemTypeAfterAddEvent, string>
    {
        /// <summary>
        /// Resolved once at construction, so the default language used for labels is the one of the
        /// session that built this handler.
        /// </summary>
        private readonly ISessionI18nContext _sessionI18NContext;
        private readonly IActionProcessor _actionProcessor;
        private readonly IErrorLookup _errorLookup;
        private readonly IDatabase _db;
        private readonly IPermissions _permissions;

        public ExecuteItemTypeAfterAddEventHandler(
            ISessionI18nProvider sessionI18NProvider,
            IActionProcessor actionProcessor,
            IErrorLookup errorLookup,
            IDatabase db,
            IPermissions permissions)
        {
            _sessionI18NContext = sessionI18NProvider.GetSessionI18nContext();
            _actionProcessor = actionProcessor;
            _errorLookup = errorLookup;
            _db = db;
            _permissions = permissions;
        }

        public string Invoke(ExecuteItemTypeAfterAddEvent action)
        {
            XmlElement item = action.Item;
            string itemTypeTableName = action.ItemTypeTableName;
            // This result is overwritten further down by the name generated from the ItemType
            // name, so only the default step's side effects reach the rest of this method.
            itemTypeTableName = _actionProcessor
                .Process(new ExecuteDefaultAfterAddEvent(itemTypeTableName));

            string itemTypeId = item.GetAttribute("id");
            string itemTypeName = BaseXml.GetNodeElement(item, "name");

            // A missing or empty name stops the handler with a general server fault before any
            // database write or table creation, so nothing from this handler is persisted.
            if (string.IsNullOrEmpty(itemTypeName))
            {
                XmlDocument xmldom = BaseXml.CreateNewXMLDocument();
                string errText = _errorLookup.Lookup("AddItem_Implementation_ItemTypeNameNotFound");

                Soap.SetErrorMessage(xmldom, FaultCodes.Aras_GeneralServerFault, errText, "GetItemProperty of name returned Nothing");
                throw new InnovatorServerException(xmldom);
            }

            ImplementationType implementationType = ImplementationTypeHelper.ToEnum(
                BaseXml.GetNodeElement(item, "implementation_type"));
            var languageCode = _sessionI18NContext.GetDefaultLanguageCode();

            var xml = new StringBuilder();
            // The root declares the I18N namespace prefix, so the prefixed label elements in the
            // appended fragments resolve when the string is parsed below.
            xml.AppendFormat(CultureInfo.InvariantCulture, "<augment xmlns:{0}='{1}'>", XmlNamespaces.I18N.Alias, XmlNamespaces.I18N.Uri);

            // Only polymorphic types get the extra read-only 'itemtype' list Property.
            if (implementationType == ImplementationType.Polymorphic)
                xml.Append(GetXmlForSpecificPropertiesOfPolymorphicItemType(itemTypeName, languageCode));

            // Only the exact text "1" counts; "true" or "0" leave the type as non-relationship.
            bool isRelationship = string.Equals(BaseXml.GetNodeElement(item, "is_relationship"), "1", StringComparison.Ordinal);
            xml.Append(_actionProcessor
                .Process(new GetXmlForCommonPropertiesOfAllItemTypes(itemTypeId, languageCode, isRelationship, implementationType)));

            if (isRelationship)
                xml.Append(_actionProcessor
                    .Process(new GetXmlForSpecificPropertiesOfRelationshipItemType()));

            // Kept in a local because the helper-column decision after table creation also depends
            // on it.
            bool isVersionable = false;
            if (string.Equals("1", BaseXml.GetNodeElement(item, "is_versionable"), StringComparison.Ordinal))
            {
                isVersionable = true;
                // All three fragment attributes are the same 'add without get' instruction.
                xml.Append(_actionProcessor
                    .Process(new GetXmlForSpecificPropertiesOfVersionableItemType(
                                "action='add' doGetItem='0'",
                                "action='add' doGetItem='0'",
                                "action='add' doGetItem='0'")));
            }

            xml.Append("</augment>");

            var doc = BaseXml.CreateNewXMLDocument();
            // Parsing throws if any appended fragment is not well-formed XML, before anything is
            // merged or written.
            doc.LoadXml(xml.ToString());

            // Defaults are merged into the item's own Relationships tag, which is created first if
            // the item has none.
            var itemRels = Helper.GetOrCreateRelationshipsTag(item);
            MergePropertyDefinitions(itemRels, doc.DocumentElement);

            // The final table name always derives from the ItemType name, whatever the default
            // step returned.
            itemTypeTableName = Helper.GenerateTableName(itemTypeName);
            var db = _db.InnDatabase;
            var parms = new InnovatorDBCommandParameterCollection();
            // The values travel as typed parameters; only the physical table name of ItemType is
            // built into the SQL text.
            string sql = @"UPDATE " + db.GetTableName("ItemType") +
            " SET [INSTANCE_DATA]=@instance_data WHERE [ID]=@id";
            parms.Add("@instance_data", InnovatorDataType.string_, itemTypeTableName);
            parms.Add("@id", InnovatorDataType.item_, itemTypeId);

            db.ExecuteSQL(sql, parms);

            // creates the item type table
            db.CreateTable(itemTypeTableName);

            // SUPPORT-8401: uniqueness_helper is a generated column and can't be added in PK.
            // However, it is required to have identical structure for related_id table.
            if (isVersionable && implementationType != ImplementationType.Polymorphic)
            {
                // Added as a nullable column after creation, because it cannot be part of the
                // primary key.
                var helperColumn = new InnovatorDBColumn("ARAS:UNIQUENESS_HELPER", InnovatorDataType.item_);
                helperColumn.Nullable = true;
                _db.InnDatabase.AddColumn(itemTypeTableName, helperColumn);
            }

            // Must run after the merge so the merged system properties are the ones moved to the
            // front.
            ReorganizeRelationships(itemRels);

            var itemTypePermission = new EmptyItemTypePermission(itemTypeTableName, item);
            _permissions.ItemTypePermissionController.CreateSecuredFunction(itemTypePermission);

            // Callers receive the generated name, not the one passed in the action.
            return itemTypeTableName;
        }

        /// <summary>
        /// The ItemType name goes through SecurityElement.Escape, so for example A&amp;B becomes
        /// A&amp;amp;B inside the List name. The label uses the I18N prefix and the given language
        /// code.
        /// </summary>
        private static string GetXmlForSpecificPropertiesOfPolymorphicItemType(string itemTypeName, string defaultLanguageCode)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                @"<Item type='Property' action='add' doGetItem='0'><is_required>0</is_required><is_indexed>0</is_indexed><is_keyed>0</is_keyed><is_hidden>0</is_hidden><is_hidden2>0</is_hidden2><name>itemtype</name>"
                + @"<{0}:label xml:lang='{1}'>ItemType</{0}:label><data_type>list</data_type><stored_length>64</stored_length>"
                + @"<readonly>1</readonly><data_source><Item type='List' action='add'><name>" + SecurityElement.Escape(itemTypeName) + "</name></Item></data_source></Item>",
                XmlNamespaces.I18N.Alias,
                defaultLanguageCode);
        }

        /// <summary>
        ///     Merges custom relationships element into default,
        ///     keeping its good support of other parts of engine.
        /// </summary>
        /// <param name="relationshipsTag">An existing custom relationships</param>
        /// <param name="defaultProperties">Default system properties</param>
        /// <remarks>
        ///     If definition is found in the custom one, it is actually replaced.
        ///     It is critically important to merge names with original definition
        ///     being mandatory down the pipeline.
        /// </remarks>
        private static void MergePropertyDefinitions(XmlNode relationshipsTag, XmlNode defaultProperties)
        {
            // moving team_id to the end of the default properties
            var teamProperty = defaultProperties.SelectSingleNode(
                        @"Item[@type='Property'][name='team_id']");
            // Assumes the defaults contain a team_id Property. Removing and re-appending it moves
            // it after every other default definition.
            defaultProperties.RemoveChild(teamProperty);
            defaultProperties.AppendChild(teamProperty);

            var customOwner = relationshipsTag.OwnerDocument;
            var defaultOwner = defaultProperties.OwnerDocument;
            // A default with no same-named custom Property is imported as is. Otherwise the
            // default copy absorbs the custom one's extras and replaces it in place, keeping its
            // position.
            foreach (XmlElement p in defaultProperties.SelectNodes("Item"))
            {
                XmlNode existingProperty = relationshipsTag.SelectSingleNode(
                    "Item[@type='Property'][name='" + BaseXml.GetNodeElement(p, "name") + "']");
                if (existingProperty == null)
                {
                    relationshipsTag.AppendChild(customOwner.ImportNode(p, true));
                    continue;
                }

                // The custom definition's id attribute, if non-empty, is carried onto the default,
                // so the stored Property keeps its identity.
                RescueNotNullProperty(p, (XmlElement)existingProperty, XmlAttributes.Id, XmlNodeType.Attribute);

                // Defaults win for shared child elements, and custom-only ones are added. For
                // example, default {name, is_required=0} with custom {name, is_required=1,
                // column_width=50} yields is_required=0 plus column_width=50.
                var customProperty = existingProperty.SelectNodes("*");
                var customPropertyCount = customProperty.Count;
                for (int i = 0; i < customPropertyCount; i = checked(i + 1))
                {
                    var user = customProperty[i];
                    if (p.SelectSingleNode(user.Name) == null)
                    {
                        p.AppendChild(defaultOwner.ImportNode(user, true));
                    }
                }

                // The merged default is imported into the custom document, because the node
                // belongs to the augment document.
                relationshipsTag.ReplaceChild(customOwner.ImportNode(p, true), existingProperty);
            }
        }

        /// <summary>
        ///     Copis value of property from one element to other if
        ///     it exists in old one but not in the new.
        /// </summary>
        private static void RescueNotNullProperty(
            XmlElement newElement,
            XmlElement oldElement,
            string propName,
            XmlNodeType type)
        {
            // Only attributes are handled; any other node type leaves both elements unchanged.
            if (type != XmlNodeType.Attribute)
            {
                return;
            }

            var value = oldElement.GetAttribute(propName);
            // GetAttribute yields an empty string for an absent attribute, so absent and empty
            // values alike leave the new element untouched.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            newElement.SetAttribute(propName, value);
        }

        /// <summary>
        ///     Splits 'Property' elements from every other element, places
        ///     properties in the beginning of the document.
        /// </summary>
        private static void ReorganizeRelationships(XmlNode itemRels)
        {
            // Works on a parsed copy so the selected node lists stay valid after the original
            // children are removed.
            var itemRelsCopy = BaseXml.CreateNewXMLDocument();
            itemRelsCopy.LoadXml(itemRels.OuterXml);
            var propertyDefs = itemRelsCopy.DocumentElement.SelectNodes(
                    @"Item[@type='Property']");

            // non-system props go after the others
            var customProps = new System.Collections.Generic.List<XmlNode>();
            var otherDefs = itemRelsCopy.DocumentElement.SelectNodes(
                    @"Item[not(@type='Property')]");

            // definition must have been RemoveAll'ed to avoid CheckDuplicateDefinition
            itemRels.RemoveAll();
            // System properties other than related_id keep their relative order at the front, then
            // related_id and custom ones, then non-Property items. For example, [c1, s1,
            // related_id, other, s2] becomes s1, s2, c1, related_id, other.
            foreach (XmlNode prop in propertyDefs)
            {
                var prop_Copy = itemRels.OwnerDocument.ImportNode(prop, true);
                var defName = XmlItem.GetItemProperty(prop_Copy, "name");
                if (Constants.SystemProperties.IsMatch(defName)
                        && !string.Equals(defName, XmlAttributes.RelatedId, StringComparison.Ordinal))
                {
                    itemRels.AppendChild(prop_Copy);
                    continue;
                }

                customProps.Add(prop_Copy);
            }

            foreach (XmlNode n in customProps)
            {
                itemRels.AppendChild(n);
            }

            foreach (XmlNode n in otherDefs)
            {
                // The nodes belong to the copied document and have to be
                // imported into the owner document before they are appended.
                var n_Copy = itemRels.OwnerDocument.ImportNode(n, true);

                // append them to new parent
                itemRels.AppendChild(n_Copy);
            }
        }
    }
}
