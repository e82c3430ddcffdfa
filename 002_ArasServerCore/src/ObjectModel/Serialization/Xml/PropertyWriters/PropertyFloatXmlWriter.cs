/*
 * Writes a double or nullable double property as invariant-culture text. Forbidden properties get
 * no text, and nullable ones without a value are marked is_null="1".
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyFloatXmlWriter : BasePropertyXmlWriter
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
                    var typedProperty = (Property<double?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        // The "R" round-trip format writes enough digits to parse back to the same
                        // double. For example, 0.1 + 0.2 is written as 0.30000000000000004, not a
                        // rounded 0.3. The invariant format keeps the period as the decimal
                        // separator.
                        xmlWriter.WriteValue(typedProperty.Value.Value.ToString("R", CultureInfo.InvariantCulture.NumberFormat));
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
                    var typedProperty = (Property<double>)property;
                    xmlWriter.WriteValue(typedProperty.Value.ToString("R", CultureInfo.InvariantCulture.NumberFormat));
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
