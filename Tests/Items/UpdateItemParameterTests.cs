/*
 * Checks that building the insert parameter for a text property during an update takes its value
 * from that property's element in the sent item.
 */
using System.Xml;
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Items;

public class UpdateItemParameterTests
{
    [Fact]
    public void AnUpdateWritesTheValueSentForATextProperty()
    {
        // Every constructor argument is null, so the parameter here must be built from the args
        // object alone.
        var update = new UpdateItemInternal(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        var item = new XmlDocument();
        item.LoadXml("<Item type='Part' id='P1' action='update'><description>A long description</description></Item>");
        // The property's xPath, description, names the child element whose text becomes the value,
        // and ItemId matches the item's id attribute.
        var args = new UpdateGetDbCommandParameterArgs
        {
            PropDescr = new PropertyInfo(new PropertyInfoDescriptor(name: "description", dataType: InnovatorDataType.text_, xPath: "description")),
            ItemType = new ItemTypeInfo(name: "Part"),
            Item = item.DocumentElement,
            ItemId = "P1",
            ResponseDom = new XmlDocument(),
        };

        InnovatorDBCommandParameter parameter = update.GetDBCommandParameterForInsert(args);

        Assert.NotNull(parameter);
        Assert.Equal("A long description", parameter.Value);
    }
}
