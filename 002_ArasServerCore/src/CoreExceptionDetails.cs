/*
 * Builds the detail elements attached to a SOAP fault. ExceptionDetails wraps plain text.
 * FailedItemDetails describes the failing item by type and by id or name, or by an ItemCriteria,
 * together with the properties at fault. Both implement IExceptionDetail, whose ToXmlElement
 * creates an element inside the fault document it is given, so that document must be an
 * XmlDocument. FailedItemDetails can also produce a readable list of the failed properties for
 * error text, querying the server through IGetItem to turn item references into keyed names.
 */
using System.Xml;
using System.Xml.XPath;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class ExceptionDetails : IExceptionDetail
    {
        private readonly string _details;

        internal ExceptionDetails(string details)
        {
            _details = details;
        }

        public string GetNameOfDetail { get; set; }

        public IXPathNavigable ToXmlElement(IXPathNavigable faultDom)
        {
            // The cast throws for any IXPathNavigable that is not an XmlDocument. The element is
            // created in that document but not appended, so placing it is left to the caller.
            XmlElement itemXml = ((XmlDocument)faultDom).CreateElement("af",
                "exception_detail", "http://fault.example/InnovatorFault");
            itemXml.InnerText = _details;
            return itemXml;
        }
    }

    internal class FailedItemDetails : IExceptionDetail
    {
        private readonly ItemCriteria _itemCriteria;
        private readonly CriteriaType _criteriaType;
        private readonly string _value;
        private readonly FailedPropertyDetails[] _failedProperties;
        /// <summary>
        /// Source item element from which failed property values are read; null when no item was
        /// given.
        /// </summary>
        private readonly XmlElement _faultDom;
        /// <summary>
        /// Set to "Item" only when an item element was given, and emitted as the af:xpath
        /// attribute.
        /// </summary>
        private readonly string _xpathToFailedItem;

        /// <summary>
        /// Takes the type and id from the element's own attributes, uses the id as the criteria,
        /// and records no failed properties.
        /// </summary>
        internal FailedItemDetails(XmlElement item)
            : this(item.GetAttribute("type"), CriteriaType.Id, item.GetAttribute("id"), new FailedPropertyDetails[0], item)
        {
        }

        internal FailedItemDetails(string typeName, ItemCriteria itemCriteria)
            : this(typeName, itemCriteria, new FailedPropertyDetails[0], null)
        {
        }

        internal FailedItemDetails(string typeName, CriteriaType criteriaType, string value)
            : this(typeName, criteriaType, value, new FailedPropertyDetails[0], null)
        {
        }

        internal FailedItemDetails(
            string typeName,
            CriteriaType criteriaType,
            string value,
            FailedPropertyDetails failedProperty,
            XmlElement item)
            : this(typeName, criteriaType, value, new[] { failedProperty }, item)
        {
        }

        /// <summary>
        /// Main constructor for the CriteriaType form. A null value becomes empty so ToXmlElement
        /// skips it, while a null property array is rejected.
        /// </summary>
        internal FailedItemDetails(
            string typeName,
            CriteriaType criteriaType,
            string value,
            FailedPropertyDetails[] failedProperties,
            XmlElement item)
        {
            _criteriaType = criteriaType;
            Type = typeName;
            _value = value ?? string.Empty;
            _failedProperties = failedProperties ?? throw new System.ArgumentNullException("failedProperties");
            _faultDom = item;
            if (item != null)
            {
                _xpathToFailedItem = "Item";
            }
        }

        internal FailedItemDetails(
            string typeName,
            string label,
            CriteriaType criteriaType,
            string value,
            FailedPropertyDetails[] failedProperties,
            XmlElement item)
            : this(typeName, criteriaType, value, failedProperties, item)
        {
            Label = label;
        }

        /// <summary>
        /// ItemCriteria form. Here _value stays null, so the CriteriaType branch in ToXmlElement is
        /// skipped and the criteria supplies id, idlist or where instead. A null criteria or a null
        /// property array throws.
        /// </summary>
        internal FailedItemDetails(
            string typeName,
            ItemCriteria itemCriteria,
            FailedPropertyDetails[] failedProperties,
            XmlElement item)
        {
            _itemCriteria = itemCriteria ?? throw new System.ArgumentNullException("itemCriteria");
            Type = typeName;
            _failedProperties = failedProperties ?? throw new System.ArgumentNullException("failedProperties");
            _faultDom = item;
            if (item != null)
            {
                _xpathToFailedItem = "Item";
            }
        }

        public string GetNameOfDetail { get; set; }
        internal string Type { get; }
        internal string Label { get; }

        /// <summary>
        /// Joins one "label 'value'" phrase per failed property with a comma and a space; for
        /// example, two properties give "Name 'A', Owner 'B'". Item-typed properties may trigger
        /// server queries.
        /// </summary>
        internal string GetAllPropertiesAsString(IGetItem getItem)
        {
            System.Collections.Generic.IEnumerable<string> allStringProperties =
                System.Linq.Enumerable.Select(
                    _failedProperties,
                    x => GetPropertyStringForError(x.PropertyInfo, _faultDom, getItem));
            return string.Join(", ", allStringProperties);
        }

        private static string GetPropertyStringForError(
            PropertyInfo propertyInfo,
            XmlElement faultDom,
            IGetItem getItem)
        {
            // Item-typed properties hold an id, so this branch tries to show the referenced item's
            // keyed name instead.
            if (propertyInfo.DataType == InnovatorDataType.item_)
            {
                var sourceItemId = BaseXml.GetNodeElement(faultDom, propertyInfo.Name);
                
                string keyedName = null;
                // When the element lacks the property, the property is fetched from the database
                // for the item named by the element's type and id, and the returned text is used
                // for display.
                if (sourceItemId == null)
                {
                    var sourceItemType = BaseXml.GetNodeElement(faultDom, "@type");
                    var sourceItemTypeId = BaseXml.GetNodeElement(faultDom, "@id");
                    if (!string.IsNullOrWhiteSpace(sourceItemTypeId))
                    {
                        var getSourceItemIdRequest = BaseXml.CreateNewXMLDocument(
                            string.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                "<Item type=\"{0}\" action=\"get\" select=\"{1}\" id=\"{2}\" />",
                                System.Security.SecurityElement.Escape(sourceItemType),
                                propertyInfo.Name,
                                System.Security.SecurityElement.Escape(sourceItemTypeId)));

                        var getSourceItemIdResult = BaseXml.CreateNewXMLDocument();
                        getItem.GetItem(getSourceItemIdRequest, getSourceItemIdResult);

                        // On a fault keyedName stays null and the keyed_name lookup below is
                        // tried.
                        if (!Soap.HasAnyFault(getSourceItemIdResult))
                        {
                            keyedName = BaseXml.GetNodeElement(
                                getSourceItemIdResult,
                                "*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item/" + propertyInfo.Name);
                        }
                    }
                }

                // Looks up keyed_name of the referenced item in the property's data source.
                if (keyedName == null)
                {
                    keyedName = GetPropertyValue(propertyInfo, "keyed_name", sourceItemId, getItem);
                }

                // When no name was found, execution drops to the raw value output below.
                if (keyedName != null)
                {
                    return (propertyInfo.Label ?? propertyInfo.Name) + " '" + keyedName + "'";
                }
            }

            // Non-item properties and unresolved references show the raw text of the property
            // element; for example, label Part with value 123 gives "Part '123'".
            return (propertyInfo.Label ?? propertyInfo.Name) + " '" +
                BaseXml.GetNodeElement(faultDom, propertyInfo.Name) + "'";
        }

        /// <summary>
        /// Queries by type id (the property's DataSource) for the item with the given id, selecting
        /// keyed_name. Single quotes in the id are doubled for the where clause and the result is
        /// XML-escaped. Returns null on any fault; propertyName picks which result child is read.
        /// </summary>
        private static string GetPropertyValue(
            PropertyInfo propertyInfo,
            string propertyName,
            string itemId,
            IGetItem getItem)
        {
            var request = BaseXml.CreateNewXMLDocument(
                string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "<Item typeId=\"{0}\" action=\"get\" select=\"keyed_name\" where=\"id='{1}'\" />",
                    propertyInfo.DataSource,
                    System.Security.SecurityElement.Escape(itemId?.Replace("'", "''"))));

            var resultDom = BaseXml.CreateNewXMLDocument();
            getItem.GetItem(request, resultDom);
            if (Soap.HasAnyFault(resultDom))
            {
                return null;
            }

            return BaseXml.GetNodeElement(resultDom, "*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item/" + propertyName);
        }

        /// <summary>
        /// Builds af:item in the given fault document. It adds the type, then id or name from the
        /// CriteriaType form, or id, idlist or where from the ItemCriteria form. It then adds the
        /// xpath marker and one child per failed property, in array order, omitting empty values.
        /// </summary>
        public IXPathNavigable ToXmlElement(IXPathNavigable faultDom)
        {
            XmlElement itemXml = ((XmlDocument)faultDom).CreateElement("af",
                "item", "http://fault.example/InnovatorFault");

            if (!string.IsNullOrEmpty(Type))
            {
                itemXml.SetAttribute("af:type", Type);
            }

            if (!string.IsNullOrEmpty(_value))
            {
                if (_criteriaType == CriteriaType.Id)
                {
                    itemXml.SetAttribute("af:id", _value);
                }
                else if (_criteriaType == CriteriaType.Name)
                {
                    itemXml.SetAttribute("af:name", _value);
                }
            }

            // Other ItemCriteriaType values add no criteria attribute.
            if (_itemCriteria != null)
            {
                if (_itemCriteria.CriteriaType == ItemCriteriaType.Id)
                {
                    itemXml.SetAttribute("af:id", _itemCriteria.ParamValue);
                }
                else if (_itemCriteria.CriteriaType == ItemCriteriaType.Idlist)
                {
                    itemXml.SetAttribute("af:idlist", _itemCriteria.ParamValue);
                }
                else if (_itemCriteria.CriteriaType == ItemCriteriaType.Where)
                {
                    itemXml.SetAttribute("af:where", _itemCriteria.ParamValue);
                }
            }

            if (!string.IsNullOrEmpty(_xpathToFailedItem))
            {
                itemXml.SetAttribute("af:xpath", _xpathToFailedItem);
            }

            if (_failedProperties != null)
            {
                foreach (var failedProperty in _failedProperties)
                {
                    var itemProperty = (XmlElement)failedProperty.ToXmlElement(faultDom);
                    itemXml.AppendChild(itemProperty);
                }
            }

            return itemXml;
        }
    }
}
