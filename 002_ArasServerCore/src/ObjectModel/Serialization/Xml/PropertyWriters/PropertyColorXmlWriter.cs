/*
 * Writes a color property as "#RRGGBB" hex text built from the red, green and blue channels; the
 * alpha channel is not written. Nullable properties without a value get is_null="1", and forbidden
 * properties get no text.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using System;
using System.Xml;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyColorXmlWriter : BasePropertyXmlWriter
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
                    var typedProperty = (Property<System.Drawing.Color?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        byte[] bytes = new byte[3];
                        bytes[0] = typedProperty.Value.Value.R;
                        bytes[1] = typedProperty.Value.Value.G;
                        bytes[2] = typedProperty.Value.Value.B;
                        // BitConverter.ToString joins the bytes as uppercase hex pairs separated
                        // by dashes. For R=255, G=0, B=128 it gives "FF-00-80", and removing the
                        // dashes gives "#FF0080".
                        string strColor = $"#{BitConverter.ToString(bytes).Replace("-", string.Empty)}";
                        xmlWriter.WriteValue(strColor);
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
                    var typedProperty = (Property<System.Drawing.Color>)property;
                    byte[] bytes = new byte[3];
                    bytes[0] = typedProperty.Value.R;
                    bytes[1] = typedProperty.Value.G;
                    bytes[2] = typedProperty.Value.B;
                    // Same encoding as the nullable branch, so both property forms produce
                    // identical text for the same color.
                    string strColor = $"#{BitConverter.ToString(bytes).Replace("-", string.Empty)}";
                    xmlWriter.WriteValue(strColor);
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
