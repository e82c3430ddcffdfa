/*
 * Pairs an environment attribute with its evaluated value and writes the pair as XML. The XML
 * support is write-only, and reading throws.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Aras.Server.Core.AccessControl.Mandatory;

internal class EvaluatedEnvironmentAttribute : IXmlSerializable
{
    public EnvironmentAttributeInfo Attribute { get; }
    public object Value { get; }

    public EvaluatedEnvironmentAttribute(EnvironmentAttributeInfo attribute, object value)
    {
        Attribute = attribute;
        Value = value;
    }

    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
        throw new NotSupportedException();
    }

    public void WriteXml(XmlWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        // The output has the form <Attr name="...">value</Attr>, with the value written as escaped
        // element text.
        writer.WriteStartElement("Attr");
        writer.WriteStartAttribute("name");
        writer.WriteValue(Attribute.Name);
        writer.WriteEndAttribute();

        var serializedValue = SerializeValue();
        writer.WriteString(serializedValue);

        writer.WriteEndElement();
    }

    private string SerializeValue()
    {
        // Integers use XmlConvert, so 42 becomes "42" whatever the culture, and booleans become
        // "1" or "0". Any other declared type throws InvalidOperationException, and a value that
        // does not match its declared type fails its cast.
        return Attribute.Type switch
        {
            InnovatorDataType.integer_ => XmlConvert.ToString((int)Value),
            InnovatorDataType.boolean_ => (bool)Value ? "1" : "0",
            InnovatorDataType.string_ => (string)Value,
            _ => throw new InvalidOperationException(),
        };
    }
}
