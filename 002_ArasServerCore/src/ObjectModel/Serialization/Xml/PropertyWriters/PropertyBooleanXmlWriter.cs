/*
 * Writes a bool or nullable bool property as an element whose text is "1" for true and "0" for
 * false. A forbidden property is closed with no text. A nullable property with no value gets
 * is_null="1" instead of text.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyBooleanXmlWriter : BasePropertyXmlWriter
    {
        public override void Write(
            XmlWriter xmlWriter,
            string propertyName,
            IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (HandlePropertyAttributes(xmlWriter, property))
            {
                // IsNullable picks the cast. It must match the property's actual generic type, or
                // the cast throws InvalidCastException.
                if (property.IsNullable)
                {
                    var typedProperty = (Property<bool?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        xmlWriter.WriteValue(typedProperty.Value.Value
                                ? "1"
                                : "0");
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
                    var typedProperty = (Property<bool>)property;
                    xmlWriter.WriteValue(typedProperty.Value
                            ? "1"
                            : "0");
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
