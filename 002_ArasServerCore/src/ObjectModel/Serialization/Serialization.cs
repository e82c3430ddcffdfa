/*
 * Serializes item objects to XML. Each item becomes an Item element: its attribute map becomes the
 * element's XML attributes, and its properties become child elements. Both public extension
 * methods go through one private writer. The list overload writes one Item element per object, in
 * enumeration order, with no wrapping element, so several objects produce sibling Item elements.
 */
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.Xml;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.ObjectModel.Serialization
{
    static class Serialization
    {
        private static void WriteItemObjectToXmlWriter<T>(T itemObject, XmlWriter xmlWriter) where T : ItemObject
        {
            xmlWriter.WriteStartElement("Item");

            foreach (var attribute in itemObject.Attributes)
            {
                xmlWriter.WriteStartAttribute(attribute.Key);
                xmlWriter.WriteValue(attribute.Value);
                xmlWriter.WriteEndAttribute();
            }

            foreach (var propertyName in itemObject.PropertyNames)
            {
                var property = itemObject.Property(propertyName);
                // Properties flagged unknown produce no element at all. Every other property is
                // written by a writer chosen from its value type.
                if (!property.IsUnknown)
                {
                    var propertyWriter = PropertyXmlWriterCreator.Create(property);
                    propertyWriter.Write(xmlWriter, propertyName, property);
                }
            }
            xmlWriter.WriteEndElement();
        }

        public static void WriteToXmlWriter<T>(
            this XmlWriter xmlWriter,
            T itemObject) where T : ItemObject
        {
            WriteItemObjectToXmlWriter(itemObject, xmlWriter);
        }

        public static void WriteToXmlWriter<T>(
            this XmlWriter xmlWriter,
            IEnumerable<T> itemObjects) where T : ItemObject
        {
            foreach (var itemObject in itemObjects)
            {
                WriteItemObjectToXmlWriter(itemObject, xmlWriter);
            }
        }
    }
}
