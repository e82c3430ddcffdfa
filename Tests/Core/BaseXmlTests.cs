/*
 * Checks the XML helpers used on item elements. These append a property only once, encode names
 * that are not valid XML names, and read a property back as its text, the id attribute, or the id
 * of a nested Item.
 */
using System.Xml;
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Core;

public class BaseXmlTests
{
    [Fact]
    public void ItemPropertiesAreWrittenOnceUnderEscapedNamesAndReadBackAsValuesOrIds()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<Item type='Part' id='P1'><owned_by_id><Item type='Identity' id='I9'/></owned_by_id></Item>");
        var item = doc.DocumentElement!;

        var name = item.AppendNewElementIfNotExist("name");
        name.InnerText = "bolt";

        Assert.Same(name, item.AppendNewElementIfNotExist("name"));
        // A slash cannot appear in an element name, so it is written as _x002F_.
        Assert.Equal("a_x002F_b", item.AppendNewElementIfNotExist("a/b").Name);
        Assert.Equal("bolt", item.GetNodeElement("name"));
        Assert.Equal("P1", item.GetNodeElement("id"));
        Assert.Equal("I9", item.GetNodeElement("owned_by_id"));
        // A property that does not exist reads back as null.
        Assert.Null(item.GetNodeElement("state"));
        Assert.Equal("Result", new XmlDocument().AppendNewNode("Result").OwnerDocument!.DocumentElement!.Name);
    }
}
