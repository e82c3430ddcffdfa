/*
 * Writes a property that refers to another item. The element's text is the referenced item's id,
 * and the item's other attributes are copied onto the property element. A null reference gives
 * is_null="1" and no text.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyItemObjectXmlWriter: BasePropertyXmlWriter
    {
        public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (this.HandlePropertyAttributes(xmlWriter, property))
            {
                var value = (ItemObject)property.GetValue();
                if (value == null)
                {
                    xmlWriter.WriteAttributeString("is_null", "1");
                }
                else
                {
                    foreach (var valueAttribute in value.Attributes)
                    {
                        // id is skipped as an attribute because it becomes the element text below.
                        // The comparison ignores case.
                        if (!string.Equals(valueAttribute.Key, "id", System.StringComparison.OrdinalIgnoreCase))
                        {
                            xmlWriter.WriteAttributeString(valueAttribute.Key, valueAttribute.Value);
                        }
                    }
                }
                // Text must come after all attribute writes, so the id is written only once the
                // attribute loop has finished.
                if (value != null)
                {
                    xmlWriter.WriteValue(value.Attributes["id"]);
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
