/*
 * Checks that UpdateClassification adds to the request only the relationships whose class path
 * changes. The fake IGetItem fills the response it is handed. The relationship query gets two
 * Property items classified under A and A/B. Every other query gets the stored ItemType. The edit
 * renames B to C, so only the item classified under A/B is expected back, with its path rewritten.
 */
using System.Security;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaData.ItemType.Events.ItemType.BeforeUpdate;
using Aras.Tests.Shared;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class ItemTypeClassStructureUpdateHandlerTests
{
    private const string ItemTypeId = "10000000000000000000000000000001";

    /// <summary>
    /// Wraps items in a SOAP envelope's Result, the shape the handler reads a response from.
    /// </summary>
    private static string Envelope(string items) =>
        $"<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>{items}</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>";

    [Fact]
    public void RenamingOnlyAChildClassKeepsARelationshipClassifiedWithItsParent()
    {
        // The stored tree: class A with child B.
        const string stored = "<class id='R'><class id='a' name='A'><class id='b' name='B'/></class></class>";
        // The same tree with only the child renamed from B to C.
        const string edited = "<class id='R'><class id='a' name='A'><class id='b' name='C'/></class></class>";
        // P1 is classified with the parent A, P2 with the renamed child A/B.
        var getItem = Fake.Of<IGetItem>((m, a) =>
        {
            ((XmlDocument)a![1]!).LoadXml(m.Name == "GetItemRelationships"
                ? Envelope("<Item type='Property' id='P1'><class_path>A</class_path></Item><Item type='Property' id='P2'><class_path>A/B</class_path></Item>")
                : Envelope($"<Item type='ItemType' id='{ItemTypeId}'><name>Part</name><class_structure>{SecurityElement.Escape(stored)}</class_structure></Item>"));
            // The fake answers by filling the document passed as the second argument, so the
            // return value is null.
            return null;
        });
        var item = new XmlDocument();
        // The class structure is escaped so the nested XML travels as the text of class_structure.
        item.LoadXml($"<Item type='ItemType' id='{ItemTypeId}' action='update'><class_structure>{SecurityElement.Escape(edited)}</class_structure></Item>");
        // A database with an id column and no rows.
        var database = new RowsDatabase(["id"]);

        new ItemTypeClassStructureUpdateHandler(getItem, database.AsDatabase(), null!, Errors, item.DocumentElement!, null!)
            .UpdateClassification("Property", "class_path");

        // Each relationship the handler added under the request item becomes "id class_path".
        var updated = item.SelectNodes("/Item/Relationships/Item")!.Cast<XmlElement>()
            .Select(relationship => relationship.GetAttribute("id") + " " + relationship.SelectSingleNode("class_path")!.InnerText);
        // P1, classified with the unchanged parent A, is expected to be left out.
        Assert.Equal(new[] { "P2 A/C" }, updated);
    }
}
