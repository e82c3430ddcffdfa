/*
 * Fallback writer for property types without a dedicated writer. It passes the boxed value
 * straight to XmlWriter.WriteValue, which formats it by its runtime type.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyDefaultXmlWriter : BasePropertyXmlWriter
    {
        public override void Write(
            XmlWriter xmlWriter,
            string propertyName,
            IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (HandlePropertyAttributes(xmlWriter, property))
            {
                var propertyValue = property.GetValue();
                if (property.IsNullable)
                {
                    // Only nullable properties are checked for null. A non-nullable property goes
                    // straight to WriteValue without a check.
                    if (propertyValue == null)
                    {
                        xmlWriter.WriteStartAttribute("is_null");
                        xmlWriter.WriteValue("1");
                        xmlWriter.WriteEndAttribute();
                    }
                    else
                    {
                        xmlWriter.WriteValue(propertyValue);
                    }
                }
                else
                {
                    xmlWriter.WriteValue(propertyValue);
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
