/*
 * Writes an int or nullable int property as element text. A nullable property without a value is
 * marked is_null="1", and forbidden properties get no text.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyIntegerXmlWriter : BasePropertyXmlWriter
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
                    var typedProperty = (Property<int?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        // The int overload of XmlWriter.WriteValue formats by XML schema rules,
                        // which do not depend on culture, so unlike the decimal and double writers
                        // no culture is passed.
                        xmlWriter.WriteValue(typedProperty.Value.Value);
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
                    var typedProperty = (Property<int>)property;
                    xmlWriter.WriteValue(typedProperty.Value);
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
