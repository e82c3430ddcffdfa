/*
 * Shared base for the per-type property writers; it decides which attributes a property element
 * carries before the concrete writer writes the value. A property whose is_null attribute is "0"
 * is treated as forbidden: only is_null="0" plus a fixed set of attributes is written, and the
 * caller must skip the value. Otherwise every attribute is copied except is_null and the
 * subclass's ExcludedAttributes.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using System;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters
{
    internal abstract class BasePropertyXmlWriter: IPropertyXmlWriter
    {
        /// <summary>
        /// Subclasses replace this list in their constructor to drop attributes they handle
        /// themselves. It is empty by default.
        /// </summary>
        protected string[] ExcludedAttributes = new string[0];
        protected string[] XPropertiesAttributes = new[]
        {
            "explicit",
            "defined_as",
            "permission_id"
        };

        protected BasePropertyXmlWriter()
        {
        }

        public abstract void Write(
            XmlWriter xmlWriter,
            string propertyName,
            IProperty property);

        /// <summary>
        /// Call this right after the property's start element and before any content, because it
        /// writes attributes. It returns false when no value may follow.
        /// </summary>
        protected bool HandlePropertyAttributes(XmlWriter xmlWriter, IProperty property)
        {
            if (IsForbidden(property))
            {
                xmlWriter.WriteAttributeString("is_null", "0");
                WriteXPropertyAttributes(xmlWriter, property);
                return false;
            }
            else
            {
                WriteNotNullPropertyAttributes(xmlWriter, property);
                return true;
            }
        }

        /// <summary>
        /// The comparison ignores case. A missing is_null attribute means the property is not
        /// forbidden.
        /// </summary>
        protected static bool IsForbidden(IProperty property)
        {
            if (property.Attributes.TryGetValue("is_null", out var attributeValue))
            {
                return attributeValue.Equals("0", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        protected void WriteXPropertyAttributes(XmlWriter xmlWriter, IProperty property)
        {
            foreach (var attribute in property.Attributes)
            {
                if (XPropertiesAttributes.Contains(attribute.Key))
                {
                    xmlWriter.WriteAttributeString(attribute.Key, attribute.Value);
                }
            }
        }

        /// <summary>
        /// Matching against ExcludedAttributes is case-sensitive, while is_null is matched ignoring
        /// case.
        /// </summary>
        private void WriteNotNullPropertyAttributes(XmlWriter xmlWriter, IProperty property)
        {
            foreach (var attribute in property.Attributes)
            {
                //Skipping property attributes in case they are listed as excluded or the attribute is is_null, since is_null is excluded by default
                if (!attribute.Key.Equals("is_null", StringComparison.OrdinalIgnoreCase)
                    && !this.ExcludedAttributes.Contains(attribute.Key))
                {
                    xmlWriter.WriteAttributeString(attribute.Key, attribute.Value);
                }
            }
        }
    }
}
