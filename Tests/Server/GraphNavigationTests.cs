/*
 * Checks the equality rules of graph navigation keys, also after a JSON round trip, and that a
 * graph view definition is offered for an item whose type starts that definition's query.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.GraphNavigation;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Server;

public class GraphNavigationTests
{
    [Fact]
    public void NodeKeySentBackByTheClientFindsTheSameNode()
    {
        var key = new NodeKey
        {
            GraphViewNodeId = "GVN1",
            NodeId = new Dictionary<string, string> { { "part", "A1" }, { "bom", "B2" } },
            ItemId = "A1",
        };

        // The client gets the key as text from ToString and sends it back; FromJson must rebuild
        // an equal key.
        var fromClient = NodeKey.FromJson(key.ToString());
        // Same entries in another order and no ItemId, yet still equal, so neither dictionary
        // order nor ItemId counts for equality.
        var reordered = new NodeKey { GraphViewNodeId = "GVN1", NodeId = new Dictionary<string, string> { { "bom", "B2" }, { "part", "A1" } } };
        var otherNode = new NodeKey { GraphViewNodeId = "GVN1", NodeId = new Dictionary<string, string> { { "part", "A1" }, { "bom", "B3" } } };

        Assert.Equal(key, fromClient);
        Assert.Equal(key, reordered);
        // Equal keys must share a hash code, or sets and dictionaries would treat them as
        // different.
        Assert.Equal(key.GetHashCode(), reordered.GetHashCode());
        // One differing NodeId value is enough to tell two nodes apart.
        Assert.NotEqual(key, otherNode);
    }

    [Fact]
    public void MergedConnectorKeysKeepEachConnectorOnce()
    {
        var viaProperty = new ConnectorKey { PropertyName = "owned_by_id", ItemTypeId = "A1" };
        var viaRelationship = new ConnectorKey { RelationshipName = "Part BOM", RelationshipTypeId = "R1" };

        // Union drops any member equal to one already taken, so the round-tripped copy of
        // viaProperty merges with it and the count stays at 2.
        var merged = new[] { viaProperty, viaRelationship }
            .Union(new[] { ConnectorKey.FromJson(viaProperty.ToString()) }).ToList();

        Assert.Equal(2, merged.Count);
    }

    [Fact]
    public void AnItemGetsTheDefinitionsRootedAtItsItemType()
    {
        // The definition as the database answers it: its query definition starts at the Part type.
        var connection = Fake.Of<IServerConnection>((m, a) =>
        {
            ((XmlDocument)a![2]!).LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>"
                + "<Item type='gn_GraphViewDefinition' id='GVD1'><name>Parts</name><query_definition_id><Item type='qry_QueryDefinition' id='QD1'><Relationships>"
                + "<Item type='qry_QueryItem'><ref_id>R</ref_id><alias>Part</alias><item_type>PARTTYPE</item_type></Item>"
                + "<Item type='qry_QueryReference'><child_ref_id>R</child_ref_id></Item>"
                + "</Relationships></Item></query_definition_id></Item></Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return null;
        });
        var request = new XmlDocument();
        // The item's typeId PARTTYPE matches that query item's type.
        request.LoadXml("<Item type='Method' action='gn_GetGVDList'><item><Item type='Part' typeId='PARTTYPE' id='PART1'/></item></Item>");
        var response = new XmlDocument();

        new GnGetGVDList(connection).Main(request, response, null);

        // Exactly one definition must come back.
        Assert.Single(response.SelectNodes("//Item[@type='gn_GraphViewDefinition']")!.Cast<XmlElement>());
    }
}
