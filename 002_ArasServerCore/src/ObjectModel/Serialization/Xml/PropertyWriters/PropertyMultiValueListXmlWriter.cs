/*
 * Writes a multi-value list property in one of two forms, chosen by the list's element type found
 * through reflection. String lists become a single comma-joined text value, and XElement lists are
 * copied in as child elements of the property element. Forbidden properties get no content, and a
 * nullable property without a value is marked is_null="1".
 */
#nullable enable
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;

namespace Aras.Server.Core.ObjectModel.Serialization.Xml.PropertyWriters;

internal class PropertyMultiValueListXmlWriter : BasePropertyXmlWriter
{
    public override void Write(XmlWriter xmlWriter, string propertyName, IProperty property)
    {
        xmlWriter.WriteStartElement(propertyName);

        if (HandlePropertyAttributes(xmlWriter, property))
        {
            // The property's first generic argument is its value type, for example
            // MultiValueList<string> or Nullable<MultiValueList<XElement>>.
            Type propertyType = property.GetType().GetGenericArguments()[0];
            // For Nullable<MultiValueList<XElement>> this unwraps twice: Nullable's argument gives
            // the list type, and that type's argument gives XElement. A non-nullable list needs
            // only one step.
            Type valueType = (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                ? propertyType.GetGenericArguments()[0].GetGenericArguments()[0]
                : propertyType.GetGenericArguments()[0];

            // Any element type other than string goes to the XElement branch, whose casts throw
            // for any other list type.
            if (typeof(string) == valueType)
            {
                if (property.IsNullable)
                {
                    var nullableProperty = (Property<MultiValueList<string>?>)property;
                    if (nullableProperty.Value.HasValue)
                    {
                        // Entries are joined with commas and no escaping. Entries a and b give
                        // "a,b", and an empty list gives an empty string.
                        string multiValue = string.Join(",", nullableProperty.Value.Value);
                        xmlWriter.WriteString(multiValue);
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
                    var regularProperty = (Property<MultiValueList<string>>)property;
                    string multiValue = string.Join(",", regularProperty.Value);
                    xmlWriter.WriteString(multiValue);
                }
            }
            else
            {
                if (property.IsNullable)
                {
                    var nullableProperty = (Property<MultiValueList<System.Xml.Linq.XElement>?>)property;
                    // For a Nullable struct, "is not null" is the same test as HasValue.
                    if (nullableProperty.Value is not null)
                    {
                        foreach (var xNode in nullableProperty.Value.Value)
                        {
                            // Each XElement is written whole, with its attributes and descendants,
                            // as a child of the property element.
                            xNode.WriteTo(xmlWriter);
                        }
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
                    var regularProperty = (Property<MultiValueList<System.Xml.Linq.XElement>>)property;
                    foreach (var xNode in regularProperty.Value)
                    {
                        xNode.WriteTo(xmlWriter);
                    }
                }
            }
        }

        xmlWriter.WriteEndElement();
    }
}
