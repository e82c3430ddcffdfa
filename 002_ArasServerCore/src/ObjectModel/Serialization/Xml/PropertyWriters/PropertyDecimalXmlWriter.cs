/*
 * Writes a decimal or nullable decimal property as culture-independent text. Forbidden properties
 * get no text, and nullable ones without a value are marked is_null="1".
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyDecimalXmlWriter : BasePropertyXmlWriter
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
                    var typedProperty = (Property<decimal?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        // The invariant number format keeps a period as the decimal separator
                        // whatever the server culture, so 1234.5 is written as "1234.5", never
                        // "1234,5", and with no group separators.
                        xmlWriter.WriteValue(typedProperty.Value.Value.ToString(CultureInfo.InvariantCulture.NumberFormat));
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
                    var typedProperty = (Property<decimal>)property;
                    xmlWriter.WriteValue(typedProperty.Value.ToString(CultureInfo.InvariantCulture.NumberFormat));
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
