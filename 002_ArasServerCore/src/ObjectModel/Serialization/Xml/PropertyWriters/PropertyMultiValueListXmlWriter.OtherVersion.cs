/*
 * Writes a multi-value list property as a nested Relationships element with one child per list
 * entry. Each entry's key becomes the child element's name, so keys must be valid XML names. Each
 * entry's value goes into a keyed_name attribute. Forbidden properties get no content, and a
 * nullable property without a value is marked is_null="1".
 */
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyMultiValueListXmlWriter : BasePropertyXmlWriter
    {
        public override void Write(
            XmlWriter xmlWriter,
            string propertyName,
            IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (HandlePropertyAttributes(xmlWriter, property))
            {
                if (property.IsNullable)
                {
                    // This branch casts to the nullable string list. A property typed as the
                    // XElement list, although registered for this writer, fails this cast.
                    var typedProperty = (Property<MultiValueList<string>?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        xmlWriter.WriteStartElement("Relationships");
                        // Entries are written in the list's enumeration order. An empty list still
                        // produces an empty Relationships element.
                        foreach (var item in typedProperty.Value.Value.ToList())
                        {
                            xmlWriter.WriteStartElement(item.Key);
                            xmlWriter.WriteStartAttribute("keyed_name");
                            // This value goes into the keyed_name attribute opened just above, not
                            // into element text.
                            xmlWriter.WriteValue(item.Value);
                            xmlWriter.WriteEndAttribute();
                            xmlWriter.WriteEndElement();
                        }

                        // Closes Relationships. The property element itself is closed after the
                        // branch.
                        xmlWriter.WriteEndElement();
                    }
                    else
                    {
                        xmlWriter.WriteStartAttribute("is_null");
                        xmlWriter.WriteValue("1");
                        xmlWriter.WriteEndAttribute();
                    }
                }
                else
                {
                    // The non-nullable branch casts to the non-nullable string list.
                    var typedProperty = (Property<MultiValueList<string>>)property;
                    xmlWriter.WriteStartElement("Relationships");
                    // Same layout as the nullable branch. For entries (Part, A-1) and (Doc, B-2)
                    // the output is a Relationships element holding Part keyed_name="A-1" and Doc
                    // keyed_name="B-2".
                    foreach (var item in typedProperty.Value.ToList())
                    {
                        xmlWriter.WriteStartElement(item.Key);
                        xmlWriter.WriteStartAttribute("keyed_name");
                        xmlWriter.WriteValue(item.Value);
                        xmlWriter.WriteEndAttribute();
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
