/*
 * Generates a default View and Form for an item type, and rebuilds an existing View the same way.
 * RebuildViewInternal reads the View's source item type, related Form and view type, and refuses
 * Responsive forms. It then purges the View, deletes the Form and calls FormFromItemType with a
 * freshly made form id, and finally repoints PACKAGEELEMENT rows from the old form id to the new
 * one. FormFromItemType builds one XML tree holding a View, its Form and a Body, appends a Field
 * for each visible property of the item type that has no class_path, and adds the whole tree in
 * one call. GetFieldType4DataType picks each field type from the property's data type, following
 * foreign properties, and NewField writes the field's layout elements.
 */
using System;
using System.Xml;
using System.Text;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// Holds only injected services; each method works on the XML documents it is given and reports
    /// its own input errors as SOAP faults in outDom.
    /// </summary>
    internal class Form : IForm
    {
        private readonly IAddItem _addItem;
        private readonly ICache _cache;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheI18NHelper _cacheI18NHelper;
        private readonly ICacheProperties _cacheProperties;
        private readonly IDatabase _database;
        private readonly IDelete _deleteItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly IGuidModule _guid;
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public Form(IAddItem addItem,
            ICache cache,
            ICacheI18NHelper cacheI18NHelper,
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IDatabase database,
            IDelete deleteItem,
            IErrorLookup errorLookup,
            IGetItem getItem,
            IGuidModule guid,
            ISessionI18nProvider sessionI18NProvider)
        {
            _addItem = addItem;
            _cache = cache;
            _cacheItemType = cacheItemType;
            _cacheI18NHelper = cacheI18NHelper;
            _cacheProperties = cacheProperties;
            _database = database;
            _deleteItem = deleteItem;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _guid = guid;
            _sessionI18NProvider = sessionI18NProvider;
        }

        /// <summary>
        /// Both documents are required. Any later error is written into outDom and ends the method
        /// early, so a caller must inspect outDom for faults rather than expect an exception.
        /// </summary>
        public void RebuildViewInternal(XmlDocument inDom, XmlDocument outDom)
        {
            if (inDom == null)
            {
                throw new ArgumentNullException(nameof(inDom));
            }

            if (outDom == null)
            {
                throw new ArgumentNullException(nameof(outDom));
            }

            // The '//' path finds the first View Item at any depth of the request, not only at the
            // root.
            XmlElement xeItem = (XmlElement)inDom.SelectSingleNode("//Item[@type=\"View\"]");

            if (xeItem == null)
            {
                string sMessage = _errorLookup.Lookup("RebuildView_InternalError");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, sMessage,
                    "Form: RebuildView: Tag <Item type=\"View\" /> expected");
                return;
            }

            string viewId = XmlItem.GetNotEmptyId(xeItem, _errorLookup);

            bool bRenameForm = false;
            if (xeItem.HasAttribute("renameForm"))
            {
                // Only the exact string "1" turns renaming on; values such as "true" or "0" keep
                // the existing form name.
                bRenameForm = string.Equals(xeItem.GetAttribute("renameForm"), "1", StringComparison.Ordinal);
            }

            InnovatorDatabase oDatabase = _database.InnDatabase;

            // Reads the View with a permissions check. Its source_id is later resolved as an item
            // type id and its related_id is the Form id, so the rebuilt form is generated for the
            // same item type and replaces the same Form.
            IInnovatorDataSet rsView = _getItem.GetItemInfoFromDatabaseWithPermissionsCheck(_cacheItemType.GetItemType(CriteriaType.Name, "View"),
                                                                         new[] { "type", "source_id", "related_id" },
                                                                         new ItemCriteria(_errorLookup, "id", viewId));

            string itemId = rsView.GetValue<string>("source_id");
            string formId = rsView.GetValue<string>("related_id");
            string viewType = rsView.GetValue<string>("type");

            IInnovatorDataSet rsForm = _getItem.GetItemInfoFromDatabaseWithPermissionsCheck(_cacheItemType.GetItemType(CriteriaType.Name, "Form"),
                                                                         new[] { "name", "classification" },
                                                                         new ItemCriteria(_errorLookup, "id", formId));

            string sClassification = rsForm.GetValue<string>("classification");
            // The classification check ignores case, so "responsive" is rejected as well; nothing
            // has been deleted at this point.
            if ("Responsive".Equals(sClassification, StringComparison.OrdinalIgnoreCase))
            {
                // There are no specific services available for managing responsive Views and Forms
                string responsiveFormErrorMessage = _errorLookup.Lookup("RebuildView_ResponsiveFormError");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, responsiveFormErrorMessage, "Form ID: " + formId);
                return;
            }

            string strFormName = rsForm.GetValue<string>("name");

            // The View is purged before the Form is removed, and each step returns on any fault in
            // outDom, so a failed View purge leaves the Form untouched.
            var tmpDoc = BaseXml.CreateNewXMLDocument();
            string strXml = "<Item type=\"View\" id=\"" + viewId + "\" action=\"purge\" />";
            tmpDoc.LoadXml(strXml);
            _deleteItem.PurgeItem(tmpDoc, outDom, new DeleteItemInstructions());
            if (Soap.HasAnyFault(outDom))
            {
                return;
            }

            // The Form removal reuses PurgeItem and the same scratch document, reloaded with a
            // delete action for the Form id.
            strXml = "<Item type=\"Form\" id=\"" + formId + "\" action=\"delete\" />";
            tmpDoc.LoadXml(strXml);
            _deleteItem.PurgeItem(tmpDoc, outDom, new DeleteItemInstructions());
            if (Soap.HasAnyFault(outDom))
            {
                return;
            }

            // The item type name comes from the cache by the View's source_id; with renameForm set
            // it also becomes the new form's name.
            string sItemTypeName = _cacheItemType.GetItemType(CriteriaType.Id, itemId).Name;
            if (bRenameForm)
            {
                strFormName = sItemTypeName;
            }

            // The new form id is made here rather than inside FormFromItemType, so the same value
            // can repoint PACKAGEELEMENT rows after the call.
            string sForm4dId = _guid.NewId();

            // The names and the view type are wrapped in CDATA so that characters such as '<' or
            // '&' in them keep the request well formed. doGetItem='1' makes FormFromItemType read
            // the new Form back into outDom.
            strXml = "<FormFromItemType doGetItem='1'>" +
                        "<ItemTypeId>" + itemId + "</ItemTypeId>" +
                        "<ItemTypeName><![CDATA[" + sItemTypeName + "]]></ItemTypeName>" +
                        "<FormName><![CDATA[" + strFormName + "]]></FormName>" +
                        "<ViewType><![CDATA[" + viewType + "]]></ViewType>" +
                        "<FormId><![CDATA[" + sForm4dId + "]]></FormId>" +
                        "</FormFromItemType>";
            tmpDoc.LoadXml(strXml);
            // FormFromItemType reads its input from tmpDoc and writes its result or fault into the
            // same outDom that was passed to this method.
            this.FormFromItemType(tmpDoc, outDom);

            // Every PACKAGEELEMENT row whose element_id equals the deleted Form's id is given the
            // new form id, so entries that pointed at the old Form point at its replacement.
            string strSql = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                          "UPDATE {0} SET element_id=@element_id WHERE  element_id=@id",
                                          oDatabase.GetTableName("PACKAGEELEMENT"));
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@element_id", InnovatorDataType.item_, sForm4dId);
            parameters.Add("@id", InnovatorDataType.item_, formId);
            oDatabase.ExecuteSQL(strSql, parameters);
        }

        // note: public method, cannot be changed
        public void FormFromItemType(XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement xeItem = (XmlElement)inDom.SelectSingleNode("/FormFromItemType");
            if (xeItem == null)
            {
                string message = _errorLookup.Lookup("FormFromItemType_InternalErrorMalformedXML");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                return;
            }

            string strFormName = BaseXml.GetNodeElement(xeItem, "FormName");
            string strItemTypeId = BaseXml.GetNodeElement(xeItem, "ItemTypeId");
            string strItemTypeName = BaseXml.GetNodeElement(xeItem, "ItemTypeName");
            string strViewType = BaseXml.GetNodeElement(xeItem, "ViewType");

            // At least one of ItemTypeId and ItemTypeName is needed. When both are given,
            // ItemTypeId is used and the name is never looked up.
            if (string.IsNullOrEmpty(strItemTypeId) && string.IsNullOrEmpty(strItemTypeName))
            {
                string message = _errorLookup.Lookup("FormFromItemType_InternalErrorMalformedXML");
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                return;
            }

            if (string.IsNullOrEmpty(strViewType))
            {
                // The view type ends up in the View's type element.
                strViewType = "default";
            }

            if (string.IsNullOrEmpty(strItemTypeId))
            {
                // Only the name was supplied, so the id is taken from the item type cache.
                strItemTypeId = _cacheItemType.GetItemType(CriteriaType.Name, strItemTypeName).Id;
            }
            else
            {
                // A supplied id goes through SqlQueryHelper.EscapeString before it is written into
                // the View XML, used as the query parameter and used for the cache clear.
                strItemTypeId = SqlQueryHelper.EscapeString(strItemTypeId);
            }

            string strRelationshipType = SysIdentities.World;
            string sView4dId = _guid.NewId();

            // A caller may fix the Form id, as RebuildViewInternal does; otherwise a new one is
            // generated. The View always gets a new id.
            string sForm4dId = BaseXml.GetNodeElement(xeItem, "FormId");
            if (string.IsNullOrEmpty(sForm4dId))
            {
                sForm4dId = _guid.NewId();
            }

            // Builds the View add request with the Form nested in related_id and a Body
            // relationship whose empty Relationships element will receive the fields. Only the
            // form name goes through SecurityElement.Escape; the ids and the view type are
            // inserted as they are.
            string sItemXml = "<Item type='View' id='" + sView4dId + "' action='add' doGetItem='0'>" +
                                "\t<source_id>" + strItemTypeId + "</source_id>" +
                                "\t<role>" + strRelationshipType + "</role>" +
                                "\t<type>" + strViewType + "</type>" +
                                "\t<related_id>" +
                                "\t\t<Item type='Form' id='" + sForm4dId + "' action='add' doGetItem='0'>" +
                                "\t\t\t<name>" + System.Security.SecurityElement.Escape(strFormName) + "</name>" +
                                "\t\t\t<stylesheet>../styles/default.css</stylesheet>" +
                                "\t\t\t<Relationships>" +
                                "\t\t\t\t<Item type='Body' action='add' doGetItem='0'>" +
                                "\t\t\t\t\t<bg_color>#FFFFFF</bg_color>" +
                                "\t\t\t\t\t<margin_width>0</margin_width>" +
                                "\t\t\t\t\t<margin_height>0</margin_height>" +
                                "\t\t\t\t\t<Relationships />" +
                                "\t\t\t\t</Item>" +
                                "\t\t\t</Relationships>" +
                                "\t\t</Item>" +
                                "\t</related_id>" +
                                "</Item>";
            var docViewIn = BaseXml.CreateNewXMLDocument();
            var docFormIn = BaseXml.CreateNewXMLDocument();

            docViewIn.LoadXml(sItemXml);
            // Points at the Body's Relationships element inside docViewIn; every generated Field
            // is imported and appended here.
            XmlNode formRelsNd = docViewIn.SelectSingleNode("/Item/related_id/Item/Relationships/Item[@type='Body']/Relationships");

            InnovatorDatabase oDatabase = _database.InnDatabase;
            StringBuilder sqlBuilder = new StringBuilder();
            // For each configured language, adds one select column aliased label_ plus the
            // language code. It holds that language's label, or the property name when the label
            // is null, using the database's function from sqlNull(). The trailing comma works
            // because this text is placed before sort_order in the select list. Two languages add
            // two such columns; with none, the string stays empty.
            LanguagesList languages = _cacheI18NHelper.GetLanguagesList();

            if (languages.Length > 0)
            {
                for (int i = 0; i < languages.Length; i++)
                {
                    sqlBuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                                            "{0}(pt.{1}, pt.name) {2}, ",
                                            oDatabase.sqlNull(),
                                            oDatabase.QuoteName("label" + languages[i].Suffix),
                                            oDatabase.QuoteName("label_" + languages[i].Code));
                }
            }

            // Selects the item type's own properties that have no class_path and are not hidden,
            // where a null is_hidden counts as "0". A null stored_length comes back as 1 and a
            // null sort_order as 128. Rows are ordered by sort_order, then name.
            var sql = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    @"SELECT pt.id id,
					                         pt.name name,
					                         pt.data_type data_type,
					                         pt.data_source data_source,
					                         {0}(pt.stored_length, @int_one) stored_length,
					                         {1}{0}(pt.sort_order, @int_128) sort_order
				                          FROM {2} pt, {3} it
				                          WHERE it.id=pt.source_id AND
                                                it.id={4} AND
						                        pt.class_path IS NULL AND
					                         {0}(pt.is_hidden,@str_zero)=@is_hidden
				                          ORDER BY pt.sort_order, pt.name",
                                    oDatabase.sqlNull(),
                                    sqlBuilder.ToString(),
                                    oDatabase.GetTableName("Property"),
                                    oDatabase.GetTableName("ItemType"),
                                    "@parent_it_id");


            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@int_one", InnovatorDataType.integer_, 1);
            parameters.Add("@int_128", InnovatorDataType.integer_, 128);
            parameters.Add("@str_zero", InnovatorDataType.string_, "0");
            parameters.Add("@parent_it_id", InnovatorDataType.item_, strItemTypeId);
            parameters.Add("@is_hidden", InnovatorDataType.boolean_, "0");
            IInnovatorDataSet rsItemType = oDatabase.ExecuteSelectCommand(sql, parameters);

            //Init Form 4d location
            long ly4d = 10;
            while (!rsItemType.Eof)
            {
                string id = rsItemType.GetValue<string>("id");
                string name = rsItemType.GetValue<string>("name");
                string dataType = rsItemType.GetValue<string>("data_type");
                string? dataSource = rsItemType.GetValue<string>("data_source");
                dataSource ??= "";
                long storedLength = Conversions.ToLong(rsItemType["stored_length", 0]);
                int sortOrder = Conversions.ToInteger(rsItemType["sort_order"]);

                // The related_id property gets no field and does not move ly4d.
                if (!Equals(name, "related_id"))
                {
                    // The mapped type can then be overridden. A string property named
                    // classification becomes a class structure field, and an item property whose
                    // data_source equals the File item type's id becomes a file item field.
                    string strFieldType4D = GetFieldType4DataType(id, dataType, storedLength);

                    if (string.Equals(dataType, "string", StringComparison.Ordinal) && string.Equals(name, "classification", StringComparison.Ordinal))
                    {
                        strFieldType4D = "class structure";
                    }
                    else if (string.Equals(dataType, "item", StringComparison.Ordinal) && !string.IsNullOrEmpty(dataSource) && string.Equals(_cacheItemType.GetItemType(CriteriaType.Name, "File").Id, dataSource, StringComparison.Ordinal))
                    {
                        strFieldType4D = "file item";
                    }

                    // Each field is built as its own Item string, with tab_index taken from the
                    // property's sort_order.
                    StringBuilder sbXml = new StringBuilder();
                    sbXml.Append("<Item type='Field' action='add' doGetItem='0'>");
                    sbXml.Append(NewField(name, strFieldType4D, 10, ly4d, id, sortOrder));

                    // When languages exist, one label element is added for each translation
                    // property of the Field item type whose MlPropName is label, filled from the
                    // matching label_ column of the query. docFormIn is loaded with an empty Item
                    // only to give XmlItem.XmlElement a parent element.
                    if (languages.Length > 0)
                    {
                        var props = _cacheItemType.GetItemType(CriteriaType.Name, "Field").GetProperties(_cacheProperties);
                        docFormIn.LoadXml("<Item/>");
                        foreach (var prop in props)
                        {
                            if (prop.IsTranslation && string.Equals(prop.MlPropName, "label", StringComparison.Ordinal))
                            {
                                var xmlProp = XmlItem.XmlElement(prop,
                                                                 docFormIn.DocumentElement,
                                                                 false,
                                                                 _sessionI18NProvider.GetSessionI18nContext());
                                xmlProp.InnerText = rsItemType.GetValue<string>("label_" + prop.LangCode);
                                sbXml.Append(xmlProp.OuterXml);
                            }
                        }
                    }
                    sbXml.Append("<display_length_unit>px</display_length_unit>");

                    // display_length is written only for text fields: 44 for an integer, or the
                    // stored length when it is above 32 and at most 64. A string of length 50 gets
                    // 50, and one of length 20 gets no display_length.
                    if (string.Equals(strFieldType4D, "text", StringComparison.Ordinal))
                    {
                        if (string.Equals(dataType, "integer", StringComparison.Ordinal))
                        {
                            sbXml.Append("<display_length>44</display_length>");
                        }
                        else if ((storedLength > 32) && (storedLength <= 64))
                        {
                            sbXml.Append("<display_length>");
                            sbXml.Append(storedLength);
                            sbXml.Append("</display_length>");
                        }
                    }

                    sbXml.Append("</Item>");

                    // Append the field to the form
                    string strXml = sbXml.ToString();
                    // The field string is parsed in docFormIn and then imported, because a node
                    // from one XmlDocument cannot be appended to another without ImportNode.
                    docFormIn.LoadXml(strXml);
                    formRelsNd.AppendChild(docViewIn.ImportNode(docFormIn.DocumentElement, true));
                    // Each field moves the next one down by 40, a formatted text field by 50 and a
                    // textarea by 75. A text field at y 10 followed by a textarea at 50 puts the
                    // next field at 125.
                    ly4d += 40;
                    if (string.Equals(strFieldType4D, "formatted text", StringComparison.Ordinal))
                    {
                        ly4d += 10;
                    }
                    if (string.Equals(strFieldType4D, "textarea", StringComparison.Ordinal))
                    {
                        ly4d += 35;
                    }

                }
                rsItemType.MoveNext();
            }

            // The View, Form, Body and all Fields are added in one AddItemEx call; on a fault
            // nothing below runs, including the cache clear.
            _addItem.AddItemEx(docViewIn, outDom, "ItemType");
            if (Soap.HasAnyFault(outDom))
            {
                return;      // An error occurred in the previous call to the Server.
            }

            // clear info about property associated
            _cache.ClearCachedItemById("ItemType", strItemTypeId);

            // With doGetItem set, outDom receives the new Form read with levels='0', and a fault
            // that Soap.HasZeroFault reports is given the general server fault code. Otherwise
            // outDom gets a result envelope holding only an Item element with the Form's type and
            // id.
            if (XmlItem.GetDoGetItemFlag(xeItem))
            {
                string strXml = "<Item type='Form' id='" + sForm4dId + "' action='get' levels='0' />";
                docViewIn.LoadXml(strXml);
                _getItem.GetItem(docViewIn, outDom);
                if (Soap.HasAnyFault(outDom))
                {
                    if (Soap.HasZeroFault(outDom))
                    {
                        Soap.SetFaultCode(outDom, FaultCodes.Aras_GeneralServerFault);
                    }

                    return;
                }
            }
            else
            {
                XmlElement resultNd = Soap.MakeBordersImplementation(outDom);
                XmlElement formNd = outDom.CreateElement("Item");
                formNd.SetAttribute("type", "Form");
                formNd.SetAttribute("id", sForm4dId);
                resultNd.AppendChild(formNd);
            }
        }

        // Converts a DataType to a FieldType
        private string GetFieldType4DataType(string propertyId, string dataType, long storedLength)
        {
            // Any data type not matched below, including an unknown one, keeps this default
            // "text".
            string strFieldType = "text";

            // Determine the equivalent type
            if (string.Equals(dataType, "string", StringComparison.Ordinal) ||
                string.Equals(dataType, "integer", StringComparison.Ordinal) ||
                string.Equals(dataType, "float", StringComparison.Ordinal) ||
                string.Equals(dataType, "decimal", StringComparison.Ordinal) ||
                string.Equals(dataType, "sequence", StringComparison.Ordinal)
                )
            {
                // For string and numeric types only the stored length decides: 64 gives text and
                // 65 gives textarea.
                if (storedLength > 64)
                {
                    strFieldType = "textarea";
                }
                else
                {
                    strFieldType = "text";
                }
            }
            else if (string.Equals(dataType, "ml_string", StringComparison.Ordinal))
            {
                strFieldType = "ml_string";
            }
            else if (string.Equals(dataType, "list", StringComparison.Ordinal) ||
                 string.Equals(dataType, "color list", StringComparison.Ordinal) ||
                 string.Equals(dataType, "filter list", StringComparison.Ordinal)
                 )
            {
                strFieldType = "dropdown";
            }
            else if (string.Equals(dataType, "mv_list", StringComparison.Ordinal))
            {
                strFieldType = "listbox multi select";
            }
            else if (string.Equals(dataType, "formatted text", StringComparison.Ordinal))
            {
                strFieldType = "formatted text";
            }
            else if (string.Equals(dataType, "boolean", StringComparison.Ordinal))
            {
                strFieldType = "checkbox";
            }
            else if (string.Equals(dataType, "date", StringComparison.Ordinal))
            {
                strFieldType = "date";
            }
            else if (string.Equals(dataType, "md5", StringComparison.Ordinal))
            {
                strFieldType = "password";
            }
            else if (string.Equals(dataType, "text", StringComparison.Ordinal))
            {
                // A text data type always maps to textarea, whatever its stored length.
                strFieldType = "textarea";
            }
            else if (string.Equals(dataType, "HTML", StringComparison.Ordinal))
            {
                strFieldType = "html";
            }
            else if (string.Equals(dataType, "item", StringComparison.Ordinal))
            {
                strFieldType = "item";
            }
            else if (string.Equals(dataType, "color", StringComparison.Ordinal))
            {
                strFieldType = "color";
            }
            else if (string.Equals(dataType, "image", StringComparison.Ordinal))
            {
                strFieldType = "image";
            }
            else if (string.Equals(dataType, "foreign", StringComparison.Ordinal))
            {
                // Get the data type that this foreign property really is
                InnovatorDatabase oDatabase = _database.InnDatabase;

                // Finds property a, the one that property b's foreign_property points to, and
                // reads its data type and stored length.
                var sqlString = " SELECT a.id id," +
                            " a.data_type data_type," +
                            " a.stored_length stored_length " +
                            " FROM " + oDatabase.GetTableName("Property") + " a, " + oDatabase.GetTableName("Property") + " b " +
                            " WHERE a.id=b.foreign_property AND b.id=@property_id";

                var parameters = new InnovatorDBCommandParameterCollection();
                parameters.Add("@property_id", InnovatorDataType.item_, propertyId);
                var rs = oDatabase.ExecuteSelectCommand(sqlString, parameters);

                // The target's own type is mapped by a recursive call, so a foreign property
                // pointing to another foreign property is followed again. If no target row is
                // found, the result stays "text". A foreign property pointing to a string of
                // length 100 yields textarea.
                if (!rs.Eof)
                {
                    propertyId = rs.GetValue<string>("id");
                    dataType = rs.GetValue<string>("data_type");
                    storedLength = Conversions.ToLong(rs["stored_length", 0]);
                    strFieldType = GetFieldType4DataType(propertyId, dataType, storedLength);
                }
            }

            return strFieldType;
        }

        // Builds a new Field as Dom
        private static string NewField(string name, string fieldType, long x, long y, string sourceId, int tabIndex)
        {
            var sbXml = new StringBuilder();
            // Returns only the field's child elements without an enclosing Item, which the caller
            // adds. The label sits on top, except for a checkbox, where it goes to the right.
            string label_position = "top";

            if (string.Equals(fieldType, "checkbox", StringComparison.Ordinal))
            {
                label_position = "right";
            }
            // x, y and tabIndex are formatted with the invariant culture, so the numbers carry no
            // culture-specific separators.
            sbXml.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                "<name>{0}</name>" +
                "<field_type>{1}</field_type>" +
                "<label_position>{2}</label_position>" +
                "<is_visible>1</is_visible>" +
                "<tab_index>{3}</tab_index>" +
                "<x>{4}</x>" +
                "<y>{5}</y>" +
                "<border_width>0</border_width>" +
                "<font_family>arial, helvetica, sans-serif</font_family>" +
                "<font_size>8pt</font_size>" +
                "<font_weight>bold</font_weight>" +
                "<font_align>right</font_align>" +
                "<font_color>#333333</font_color>" +
                "<propertytype_id>{6}</propertytype_id>",
                name,
                fieldType,
                label_position,
                tabIndex,
                x,
                y,
                sourceId);

            // At most one extra group of elements is added, chosen by the field type; types
            // without a branch, such as text or date, get none.
            if (string.Equals(fieldType, "textarea", StringComparison.Ordinal))
            {
                sbXml.Append("<textarea_cols>350</textarea_cols>" +
                "<textarea_rows>50</textarea_rows>");
            }
            else if (string.Equals(fieldType, "menubar", StringComparison.Ordinal))
            {
                sbXml.Append("<height>26</height>");
            }
            else if (string.Equals(fieldType, "toolbar", StringComparison.Ordinal))
            {
                sbXml.Append("<height>26</height>");
            }
            else if (string.Equals(fieldType, "tabbar", StringComparison.Ordinal))
            {
                sbXml.Append("<height>25</height>");
            }
            else if (string.Equals(fieldType, "tree", StringComparison.Ordinal))
            {
                sbXml.Append("<width>200</width>" +
                "<height>400</height>");
            }
            else if (string.Equals(fieldType, "treegrid", StringComparison.Ordinal))
            {
                sbXml.Append("<height>200</height>");
            }
            else if (string.Equals(fieldType, "grid", StringComparison.Ordinal))
            {
                sbXml.Append("<height>200</height>");
            }
            else if (string.Equals(fieldType, "listbox multi select", StringComparison.Ordinal))
            {
                sbXml.Append("<list_no_blank>1</list_no_blank>");
            }

            return sbXml.ToString();
        }

    }
}
