/*
 * Writes a date-time property as text produced by DateTimeConverter.ToLocalString, using the
 * property's tz_name attribute. Because tz_name feeds the conversion, the constructor excludes it
 * from the copied attributes, so it never appears on the output element.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.I18NUtils;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal class PropertyDateTimeXmlWriter: BasePropertyXmlWriter
    {
        internal PropertyDateTimeXmlWriter()
        {
            // On the forbidden path the base copies only the fixed explicit, defined_as and
            // permission_id attributes, so tz_name stays off the element there as well.
            this.ExcludedAttributes = new[]
            {
                "tz_name"
            };
        }

        public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
        {
            xmlWriter.WriteStartElement(propertyName);
            if (this.HandlePropertyAttributes(xmlWriter, property))
            {
                if (property.IsNullable)
                {
                    var typedProperty = (Property<DateTime?>)property;
                    if (typedProperty.Value.HasValue)
                    {
                        // A property that has a value must carry a tz_name attribute, because it
                        // is read here by indexer rather than by TryGetValue.
                        var result = DateTimeConverter.ToLocalString(typedProperty.Attributes["tz_name"], typedProperty.Value.Value);
                        xmlWriter.WriteValue(result);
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
                    var typedProperty = (Property<DateTime>)property;
                    var result = DateTimeConverter.ToLocalString(typedProperty.Attributes["tz_name"], typedProperty.Value);
                    xmlWriter.WriteValue(result);
                }
            }
            xmlWriter.WriteEndElement();
        }
    }
}
