/*
 * Helpers for the item XML format. An Item element carries attributes such as id, type and action.
 * Its child elements are properties, is_null="1" marks a null value, and a Relationships child
 * holds related items. CreateNewItem builds a temporary add item with default values. The
 * PropertyInfo-based XmlElement overloads find or create a property's element, handling
 * translation, multilingual and federated properties, and GetPropertyValue and
 * SetNullValueToProperty build on them.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Aras.Server.Core
{
    internal static class XmlItem
    {
        /// <summary>
        /// Setting InnerText replaces all content of the property element, child elements included.
        /// Existing attributes such as is_null are left as they are.
        /// </summary>
        internal static XmlElement SetItemProperty(this XmlElement node, string name, string value)
        {
            var newNode = node.AppendNewElementIfNotExist(name);
            newNode.InnerText = value;
            return newNode;
        }

        /// <summary>
        /// A deep copy of element is imported into the item's document and appended. Children
        /// already present stay, so repeated calls add more children.
        /// </summary>
        internal static XmlElement SetItemProperty(this XmlElement node, string name, XmlElement element)
        {
            var newNode = node.AppendNewElementIfNotExist(name);
            var xmlNode = newNode.OwnerDocument.ImportNode(element, true);
            newNode.AppendChild(xmlNode);
            return newNode;
        }

        public static XmlElement CreateNewItem(
            XmlDocument itemDom,
            ItemTypeInfo itemType,
            PropertiesList properties,
            IGuidModule guid)
        {
            // LoadXml discards anything the document held before.
            itemDom.LoadXml("<Item/>");
            var itemNode = itemDom.DocumentElement;
            itemNode.SetAttribute("id", guid.NewId());
            itemNode.SetAttribute("type", itemType.Name);
            itemNode.SetAttribute("action", "add");
            itemNode.SetAttribute("levels", "0");
            itemNode.SetAttribute("isTemp", "1");
            itemNode.SetAttribute("doGetItem", "0");
            foreach (PropertyInfo prop in properties)
            {
                // Only properties with a non-empty default get an element. The others are absent
                // rather than empty.
                if (!string.IsNullOrEmpty(prop.DefaultValue))
                {
                    SetItemProperty(itemNode, prop.Name, prop.DefaultValue);
                }
            }

            return itemNode;
        }

        /// <summary>
        /// Creates the Relationships child on first use, then hands the relationship to
        /// BaseXml.ImportNode with that node as parent.
        /// </summary>
        internal static void AddRelationship(this XmlNode relationship, XmlNode targetNode)
        {
            XmlNode relsNode = targetNode.SelectSingleNode("Relationships");
            if (relsNode == null)
            {
                relsNode = targetNode.AppendChild(targetNode.OwnerDocument.CreateElement("Relationships"));
            }
            BaseXml.ImportNode(relationship, relsNode.OwnerDocument, relsNode);
        }

        internal static void RemoveRelationship(XmlNode relationship, XmlNode targetNode)
        {
            XmlNode relsNode = targetNode.SelectSingleNode("Relationships");
            if (relsNode == null)
            {
                return;
            }
            // relationship must be a direct child of Relationships, otherwise RemoveChild throws.
            // A Relationships node left empty is removed as well.
            relsNode.RemoveChild(relationship);
            if (!relsNode.HasChildNodes)
            {
                targetNode.RemoveChild(relsNode);
            }
        }

        internal static bool RemoveItemProperty(XmlElement node, string name)
        {
            // Only the first node matching the XPath is removed.
            var hasProperty = node.SelectSingleNode(name);
            bool result = false;
            if (hasProperty != null)
            {
                hasProperty.ParentNode.RemoveChild(hasProperty);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the element exists, carries is_null="1" and has no text. A
        /// missing element counts as not null.
        /// </summary>
        internal static bool IsItemPropertyNull(this XmlElement node, string elementName)
        {
            //Check for input values
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            var elementNode = node.SelectSingleNode(elementName);
            if (elementNode == null)
            {
                return false;
            }

            var nullAttribute = elementNode.Attributes["is_null"];
            return nullAttribute != null && string.Equals(nullAttribute.Value, "1", StringComparison.Ordinal) &&
                            string.IsNullOrEmpty(elementNode.InnerText);
        }

        internal static bool ItemPropertyExists(this XmlNode item, string propertyXPath)
        {
            return item.SelectSingleNode(propertyXPath) != null;
        }

        /// <summary>
        /// Clears any content. Passing false writes is_null="0" rather than removing the attribute.
        /// </summary>
        internal static void SetItemPropertyNull(this XmlElement node, string element, bool setNullFlag)
        {
            var newNode = node.AppendNewElementIfNotExist(element);
            newNode.InnerText = string.Empty;
            newNode.SetAttribute("is_null", setNullFlag ? "1" : "0");
        }

        internal static void SetItemPropertyAttribute(this XmlElement item, string propertyName, string attribute, string value)
        {
            item.AppendNewElementIfNotExist(propertyName).SetAttribute(attribute, value);
        }

        /// <summary>
        /// The XPath must select an existing element, or the cast and call fail.
        /// </summary>
        internal static string GetItemPropertyAttribute(XmlElement item, string propertyXPath, string attribute)
        {
            return ((XmlElement)item.SelectSingleNode(propertyXPath)).GetAttribute(attribute);
        }

        /// <summary>
        /// Defaults to true when the node has no attributes or no doGetItem. Only the exact value
        /// "0" returns false.
        /// </summary>
        internal static bool GetDoGetItemFlag(XmlNode node)
        {
            var attributes = node.Attributes;
            if (attributes.Count == 0)
            {
                return true;
            }

            var attribute = attributes["doGetItem"];
            if (attribute == null)
            {
                return true;
            }

            return !string.Equals(attribute.Value, "0", StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing or empty id attribute throws the AttributeIdIsMissingException built by the
        /// factory. A present id is passed to GuidModule.IsIdValid before being returned.
        /// </summary>
        public static string GetNotEmptyId(this XmlElement item, IErrorLookup errorLookup)
        {
            var id = item.GetAttribute("id");

            if (string.IsNullOrEmpty(id))
            {
                throw ServerExceptionFactory.Create(errorLookup, typeof(AttributeIdIsMissingException));
            }

            GuidModule.IsIdValid(id, true);

            return id;
        }

        public static string GetItemProperty(this XmlNode node, string elementXPath)
        {
            return BaseXml.GetNodeElement(node, elementXPath);
        }

        public static void SetNullValueToProperty(PropertyInfo propertyInfo, XmlElement item, ISessionI18nContext sessionI18NContext)
        {
            // The element is appended if absent. Clearing InnerText leaves it empty with
            // is_null="1".
            var prop = XmlElement(propertyInfo, item, true, sessionI18NContext);
            prop.SetAttribute("is_null", "1");
            prop.InnerText = null;
        }

        /// <summary>
        /// Yields null when there is no element or the property is federated. Empty text gives null
        /// with is_null="1" and an empty string otherwise. Other values return the text as is.
        /// </summary>
        public static string GetPropertyValue(PropertyInfo propertyInfo, XmlElement item, ISessionI18nContext sessionI18NContext)
        {
            string value = null;
            XmlElement property = XmlElement(propertyInfo, item, false, sessionI18NContext);
            if (property != null)
            {
                value = property.InnerText;
                if (string.IsNullOrEmpty(value))
                {
                    //Value maybe NullString or EmptyString
                    value = string.Equals(property.GetAttribute("is_null"), "1", StringComparison.Ordinal) ? null : string.Empty;
                }
            }
            return value;
        }

        public static XmlElement XmlElement(PropertyInfo propertyInfo, XmlElement item, bool doAppendIfNotExists,
            ISessionI18nContext sessionI18NContext)
        {
            return XmlElement(propertyInfo, item, doAppendIfNotExists, false, sessionI18NContext);
        }

        public static XmlElement XmlElement(PropertyInfo propertyInfo, XmlElement parentNode, bool doAppendIfNotExists, bool setDefaultLang4MlStringElements,
            ISessionI18nContext sessionI18NContext)
        {
            // The element is first searched by the property's Xpath. Only when none exists is a
            // new one built, and it stays detached from the document unless doAppendIfNotExists is
            // true.
            var child = (XmlElement)parentNode.SelectSingleNode(propertyInfo.Xpath);
            if (child == null)
            {
                if (propertyInfo.IsTranslation)
                {
                    //<i18n:cusom_prop_transl_es xml:lang="fr">transl_es</i18n:cusom_prop_transl_es>
                    var doc = parentNode.OwnerDocument;
                    // Translation elements are named after MlPropName in the I18N namespace with
                    // prefix i18n, and carry xml:lang set to the property's LangCode.
                    child = doc.CreateElement("i18n", propertyInfo.MlPropName, "http://www.aras.com/I18N");
                    // ReSharper disable once StringLiteralTypo
                    var xmllang = doc.CreateAttribute("xml:lang", "http://www.w3.org/XML/1998/namespace");
                    xmllang.InnerText = propertyInfo.LangCode;
                    child.SetAttributeNode(xmllang);

                    if (doAppendIfNotExists)
                    {
                        child = (XmlElement)parentNode.AppendChild(child);
                    }
                }
                else
                {
                    child = XmlElement(propertyInfo, parentNode, propertyInfo.Name, doAppendIfNotExists, setDefaultLang4MlStringElements, sessionI18NContext);
                }
            }
            return child;
        }

        /// <summary>
        /// Unlike the overload above, this one never searches and always builds a new element,
        /// except for federated properties, which yield null. Multilingual strings get an i18n
        /// element with the session's default language only when setDefaultLang4MlStringElements is
        /// true. Otherwise a plain element named elementName is built.
        /// </summary>
        public static XmlElement XmlElement(PropertyInfo propertyInfo, XmlElement parentNode, string elementName, bool doAppendIfNotExists, bool setDefaultLang4MlStringElements,
            ISessionI18nContext sessionI18NContext)
        {
            var dataType = propertyInfo.DataType;
            if (propertyInfo.IsFederated)
            {
                //federated property isn't stored directly
                return null;
            }
            else
            {
                if (dataType == InnovatorDataType.ml_string_)
                {
                    if (setDefaultLang4MlStringElements)
                    {
                        //<i18n:single_line_mlstring xml:lang="en">single_line_mlstring</i18n:single_line_mlstring>
                        var doc = parentNode.OwnerDocument;
                        var child = doc.CreateElement("i18n", propertyInfo.Name, "http://www.aras.com/I18N");
                        // ReSharper disable once StringLiteralTypo
                        var xmllang = doc.CreateAttribute("xml:lang", "http://www.w3.org/XML/1998/namespace");
                        xmllang.InnerText = sessionI18NContext.GetDefaultLanguageCode();
                        child.SetAttributeNode(xmllang);
                        if (doAppendIfNotExists)
                        {
                            child = (XmlElement)parentNode.AppendChild(child);
                        }
                        return child;
                    }
                }
            }

            var element = parentNode.OwnerDocument.CreateElement(elementName);
            if (doAppendIfNotExists)
            {
                element = (XmlElement)parentNode.AppendChild(element);
            }

            return element;
        }

        public static List<XmlElement> GetItemsWithAction(this XmlDocument item, string actionName)
        {
            // "//Item" selects Item elements at any depth, nested items included. The action is
            // compared ignoring case.
            return item.SelectNodes("//Item")
                .OfType<XmlElement>()
                .Where(el => ElementHasAction(el, actionName))
                .ToList();
        }

        public static void RemovePropertyFromItems(this List<XmlElement> items, string propertyName)
        {
            // Matching direct children are collected first, so removing them does not change the
            // node lists still being enumerated. The name is compared with its prefix, so
            // "i18n:name" does not match "name".
            var propertiesToRemove = items
                .SelectMany(c => c.ChildNodes.Cast<XmlNode>()
                    .Where(n => string.Equals(n.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                )
                .ToList();

            foreach (var property in propertiesToRemove)
            {
                property.ParentNode.RemoveChild(property);
            }
        }

        private static bool ElementHasAction(XmlElement element, string actionName)
        {
            return string.Equals(element.GetAttribute("action"), actionName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
