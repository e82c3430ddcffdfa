/*
 * Writes a multilingual string property as a run of sibling elements, one per language. Each
 * element is named after the property and tagged with xml:lang. This writer skips the shared
 * attribute step: a forbidden property gets its own element with is_null="0" and the fixed
 * attributes, and the property's other attributes are never copied. An xmlns attribute on the
 * property qualifies every element with that namespace.
 */
#nullable enable
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters;

internal class PropertyMultilingualStringXmlWriter : BasePropertyXmlWriter
{
    public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
    {
        if (IsForbidden(property))
        {
            xmlWriter.WriteStartElement(propertyName);
            xmlWriter.WriteAttributeString("is_null", "0");
            WriteXPropertyAttributes(xmlWriter, property);
            xmlWriter.WriteEndElement();
            return;
        }

        // A missing xmlns is treated the same as an empty one by WriteMultilingualString.
        if (!property.Attributes.TryGetValue("xmlns", out string? xmlns))
        {
            xmlns = null;
        }

        if (property.IsNullable)
        {
            var multilingualStringProperty = (Property<MultilingualString?>)property;
            if (multilingualStringProperty.Value.HasValue)
            {
                WriteMultilingualString(propertyName, multilingualStringProperty.Value.Value, xmlWriter, xmlns);
            }
            else
            {
                xmlWriter.WriteStartElement(propertyName);
                xmlWriter.WriteAttributeString("is_null", "1");
                xmlWriter.WriteEndElement();
            }
        }
        else
        {
            var multilingualStringProperty = (Property<MultilingualString>)property;
            WriteMultilingualString(propertyName, multilingualStringProperty.Value, xmlWriter, xmlns);
        }
    }

    private static void WriteMultilingualString(string prop_name, MultilingualString value, XmlWriter xmlWriter, string? xmlns)
    {
        // A value with no language codes writes nothing at all, not even an empty property
        // element.
        foreach (string code in value.LanguageCodes)
        {
            string local_name;
            string? prefix = null;

            if (string.IsNullOrEmpty(xmlns))
            {
                local_name = prop_name;
            }
            else
            {
                // With a namespace, the property name must have the form prefix:local. For
                // "ml:title" the prefix is ml and the local name is title. A name without a colon
                // makes split[1] throw IndexOutOfRangeException.
                string[] split = prop_name.Split(':');
                local_name = split[1];
                prefix = split[0];
            }

            if (string.IsNullOrEmpty(xmlns))
            {
                xmlWriter.WriteStartElement(local_name);
            }
            else
            {
                xmlWriter.WriteStartElement(prefix!, local_name, xmlns);
            }

            string? propertyValue = value.GetString(code);
            // A language listed in the codes but holding a null string gets is_null="1" and no
            // text.
            if (propertyValue == null)
            {
                xmlWriter.WriteAttributeString("is_null", "1");
                // Using the reserved xml namespace makes this attribute serialize as xml:lang.
                xmlWriter.WriteAttributeString("lang", "http://www.w3.org/XML/1998/namespace", code);
            }
            else
            {
                xmlWriter.WriteAttributeString("lang", "http://www.w3.org/XML/1998/namespace", code);
                xmlWriter.WriteString(propertyValue);
            }

            xmlWriter.WriteEndElement();
        }
    }
}
