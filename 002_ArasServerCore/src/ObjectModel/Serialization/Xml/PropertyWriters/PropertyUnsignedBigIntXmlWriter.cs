/*
 * Writes an unsigned big-integer property as an XML element whose text is the numeric string of
 * its ulong value. HandlePropertyAttributes decides whether any value is written at all. A
 * nullable property with no value gets is_null="1" instead of text.
 */
#nullable enable
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters;

internal class PropertyUnsignedBigIntXmlWriter : BasePropertyXmlWriter
{
    public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
    {
        xmlWriter.WriteStartElement(propertyName);

        if (HandlePropertyAttributes(xmlWriter, property))
        {
            WriteProperty(xmlWriter, property);
        }

        xmlWriter.WriteEndElement();
    }

    private static void WriteProperty(XmlWriter xmlWriter, IProperty property)
    {
        if (property.IsNullable)
        {
            WriteNullableProperty(xmlWriter, property);
            return;
        }

        WriteNotNullableProperty(xmlWriter, property);
    }

    private static void WriteNotNullableProperty(XmlWriter xmlWriter, IProperty property)
    {
        // Unboxing a null here throws, so a non-nullable property must always hold a value.
        ulong value = (ulong)property.GetValue()!;
        xmlWriter.WriteValue(UBigIntConverter.ToNumericString(value));
    }

    private static void WriteNullableProperty(XmlWriter xmlWriter, IProperty property)
    {
        ulong? nullableValue = (ulong?)property.GetValue();

        if (nullableValue.HasValue)
        {
            xmlWriter.WriteValue(UBigIntConverter.ToNumericString(nullableValue.Value));
        }
        else
        {
            WriteNullValue(xmlWriter);
        }
    }

    private static void WriteNullValue(XmlWriter xmlWriter)
    {
        // This attribute can still be written only because no text has been written into the
        // element yet.
        xmlWriter.WriteStartAttribute("is_null");
        xmlWriter.WriteValue("1");
        xmlWriter.WriteEndAttribute();
    }
}
