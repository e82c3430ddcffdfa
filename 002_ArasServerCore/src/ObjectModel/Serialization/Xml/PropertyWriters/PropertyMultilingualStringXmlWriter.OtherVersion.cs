/*
 * Writes a multilingual string property as a nested MultilingualString element holding one
 * LocalizedString child per localization entry. Each child carries a language_code attribute and
 * the text for that language. Forbidden properties get no content, and a nullable property without
 * a value is marked is_null="1".
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyMultilingualStringXmlWriter: BasePropertyXmlWriter
    {
        public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (HandlePropertyAttributes(xmlWriter, property))
            {
                if (property.IsNullable)
                {
                    var typedProperty = (Property<MultilingualString?>) property;
                    if (typedProperty.Value.HasValue)
                    {
                        xmlWriter.WriteStartElement("MultilingualString");
                        // Entries are written in the order the Localization collection yields
                        // them. With no entries the MultilingualString element is still written,
                        // empty.
                        foreach (var valuePair in typedProperty.Value.Value.Localization)
                        {
                            xmlWriter.WriteStartElement("LocalizedString");
                            xmlWriter.WriteStartAttribute("language_code");
                            xmlWriter.WriteValue(valuePair.LanguageCode);
                            xmlWriter.WriteEndAttribute();
                            // The language_code attribute was closed just above, so this value
                            // becomes the LocalizedString element's text.
                            xmlWriter.WriteValue(valuePair.Value);
                            xmlWriter.WriteEndElement();
                        }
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
                    var typedProperty = (Property<MultilingualString>) property;
                    // Same nested layout as the nullable branch: a German and an English entry
                    // give two LocalizedString children under one MultilingualString element.
                    xmlWriter.WriteStartElement("MultilingualString");
                    foreach (var valuePair in typedProperty.Value.Localization)
                    {
                        xmlWriter.WriteStartElement("LocalizedString");
                        xmlWriter.WriteStartAttribute("language_code");
                        xmlWriter.WriteValue(valuePair.LanguageCode);
                        xmlWriter.WriteEndAttribute();
                        xmlWriter.WriteValue(valuePair.Value);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
            }
            xmlWriter.WriteEndElement();
        }

    }
}
