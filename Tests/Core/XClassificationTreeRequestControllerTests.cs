/*
 * Serializes the classification trees from a fake cache into a Result element. The cache holds one
 * tree T with class C, and C allows the xProperty definition P. The test checks that P's
 * definition item gets the type id the item type cache gives for "xPropertyDefinition".
 */
using System.Xml;
using Aras.Server.Core;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class XClassificationTreeRequestControllerTests
{
    [Fact]
    public void AClassPropertysDefinitionCarriesTheTypeIdOfTheXPropertyDefinitionItemType()
    {
        // The xProperty definition that class C allows.
        var definition = new PropertyInfo(id: "P", name: "xp_weight", dataType: InnovatorDataType.string_);
        // Class C of tree T, allowing definition P.
        var xClass = new XClassInfo("C", "C", "Heavy", null, "T", null!, [new ClassAllowedXProperty(definition)], null!, null!);
        // Tree T, whose last argument lists class C.
        var tree = new XClassificationTreeInfo("T", "Parts", null!, null!, null!, false, false, null!, ["C"]);
        // Trees, classes and definitions come from the fake cache by method name, and other
        // members throw.
        var cache = Fake.Of<ICacheXProperties>((m, a) => m.Name switch
        {
            "GetXClassificationTrees" => new List<XClassificationTreeInfo> { tree },
            "GetXClasses" => new Dictionary<string, XClassInfo> { ["C"] = xClass },
            "GetXProperties" => new Dictionary<string, PropertyInfo> { ["P"] = definition },
            _ => throw new NotSupportedException(m.Name),
        });
        // Only the id lookup for the name "xPropertyDefinition" is answered; any other call
        // throws.
        var itemTypes = Fake.Of<ICacheItemType>((m, a) => m.Name == "GetItemTypeId" && (string)a![0]! == "xPropertyDefinition"
            ? "20000000000000000000000000000002"
            : throw new NotSupportedException(m.Name));
        var result = new XmlDocument().CreateElement("Result");

        XClassificationTreeRequestController.SerializeClassificationTreesToNode(result, cache, itemTypes);

        // The definition item is found anywhere under the result element.
        var definitionItem = (XmlElement)result.SelectSingleNode("//Item[@type='xPropertyDefinition']")!;
        Assert.Equal("P", definitionItem.GetAttribute("id"));
        // typeId has to be the id that the item type lookup returned.
        Assert.Equal("20000000000000000000000000000002", definitionItem.GetAttribute("typeId"));
    }
}
