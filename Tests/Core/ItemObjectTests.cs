/*
 * Builds a Part ItemObject from four property definitions and checks how it is written to XML and
 * how its properties guard their values. Serialization goes through WriteToXmlWriter into a
 * fragment that is parsed back and read by XPath. The second test walks one property through the
 * unknown, set, cloned and cleaned-up states.
 */
using System;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;
using Aras.Server.Core.ObjectModel.ExceptionTypes;
using Aras.Server.Core.ObjectModel.Serialization;
using Xunit;

namespace Aras.Tests.Core;

public class ItemObjectTests
{
    private static ItemObject CreatePart()
    {
        // The second argument says whether the property takes null: name does not and rejects it,
        // while description can be written as null.
        var part = new ItemObject(new IPropertyDefinition[]
        {
            new PropertyDefinition<string>("name", false),
            new PropertyDefinition<string>("description", true),
            new PropertyDefinition<int?>("quantity", true),
            new PropertyDefinition<string>("state", true)
        });
        // This attribute becomes the type attribute of the written Item element.
        part.Attributes["type"] = "Part";
        return part;
    }

    [Fact]
    public void ItemObjectIsWrittenAsItemWithItsKnownProperties()
    {
        var part = CreatePart();
        part.Property<string>("name").Value = "P-1";
        part.Property<string>("description").Value = null;
        part.Property<int?>("quantity").Value = 3;
        part.Property("name").Attributes["keyed_name"] = "P-1 part";

        var text = new StringBuilder();
        // Fragment conformance keeps the writer from enforcing document-level rules on what
        // WriteToXmlWriter emits.
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
        {
            writer.WriteToXmlWriter(part);
        }

        var item = new XmlDocument();
        item.LoadXml(text.ToString());
        Assert.Equal("Part", item.DocumentElement!.GetAttribute("type"));
        Assert.Equal("P-1", item.SelectSingleNode("Item/name")!.InnerText);
        Assert.Equal("P-1 part", ((XmlElement)item.SelectSingleNode("Item/name")!).GetAttribute("keyed_name"));
        // A null value is written as an element carrying is_null set to 1.
        Assert.Equal("1", ((XmlElement)item.SelectSingleNode("Item/description")!).GetAttribute("is_null"));
        Assert.Equal("3", item.SelectSingleNode("Item/quantity")!.InnerText);
        // A property never assigned is left out, not written as null.
        Assert.Null(item.SelectSingleNode("Item/state"));
    }

    [Fact]
    public void PropertyValueRules()
    {
        var part = CreatePart();
        // The untyped IProperty view gives the SetValue and GetValue used below.
        IProperty name = part.Property("name");

        Assert.True(name.IsUnknown);
        // Reading Value before any assignment throws PropertyIsUnknownException rather than
        // returning null or a default.
        Assert.Throws<PropertyIsUnknownException>(() => part.Property<string>("name").Value);
        Assert.Throws<PropertyIsNotNullableException>(() => name.SetValue(null!));
        // SetValue checks the value against the property's type, so an int for a string property
        // throws InvalidCastException.
        Assert.Throws<InvalidCastException>(() => name.SetValue(5));
        // A name can be defined only once per item, even with a different type.
        Assert.Throws<PropertyAlreadyExistsException>(() => part.DefineProperty(new PropertyDefinition<int>("name", false)));

        name.SetValue("P-1");
        name.Attributes["keyed_name"] = "P-1 part";
        // Cloning before Cleanup lets the assertions show which state the copy holds on its own.
        var copy = (ItemObject)part.Clone();
        // Cleanup returns the property to unknown and empties its attributes.
        name.Cleanup();

        Assert.True(name.IsUnknown);
        Assert.Empty(name.Attributes);
        // The copy keeps the value but not the attributes.
        Assert.Equal("P-1", copy.Property("name").GetValue());
        Assert.Empty(copy.Property("name").Attributes);
    }
}
