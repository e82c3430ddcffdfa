using Aras.Server.Core.GraphNavigation;
using Xunit;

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

        // A key written to JSON and read back from the client's text equals the original.
        var fromClient = NodeKey.FromJson(key.ToString());
        var reordered = new NodeKey { GraphViewNodeId = "GVN1", NodeId = new Dictionary<string, string> { { "bom", "B2" }, { "part", "A1" } } };
        var otherNode = new NodeKey { GraphViewNodeId = "GVN1", NodeId = new Dictionary<string, string> { { "part", "A1" }, { "bom", "B3" } } };

        Assert.Equal(key, fromClient);
        // Equality and the hash code ignore the order of the NodeId entries. The client may send
        // them in any order and still find the node.
        Assert.Equal(key, reordered);
        Assert.Equal(key.GetHashCode(), reordered.GetHashCode());
        Assert.NotEqual(key, otherNode);
    }

    [Fact]
    public void MergedConnectorKeysKeepEachConnectorOnce()
    {
        var viaProperty = new ConnectorKey { PropertyName = "owned_by_id", ItemTypeId = "A1" };
        var viaRelationship = new ConnectorKey { RelationshipName = "Part BOM", RelationshipTypeId = "R1" };

        // Union drops the copy that went through JSON, so ConnectorKey equality must survive that
        // round trip.
        var merged = new[] { viaProperty, viaRelationship }
            .Union(new[] { ConnectorKey.FromJson(viaProperty.ToString()) }).ToList();

        Assert.Equal(2, merged.Count);
    }
}
