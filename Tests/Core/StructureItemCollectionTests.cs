/*
 * Checks that adding one child and then a range keeps the children in the order given. It also
 * checks that a node added by the range gets its Parent and that all three are chained through
 * NextNode.
 */
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Core;

public class StructureItemCollectionTests
{
    private sealed class Node : StructureItemBase
    {
        /// <summary>
        /// The smallest concrete StructureItemBase: Create has only to return a new node of the
        /// same kind.
        /// </summary>
        public override StructureItemBase Create() => new Node();
    }

    [Fact]
    public void AddRangeAfterAddKeepsInputOrderAndLinksSiblings()
    {
        var root = new Node();
        var first = new Node();
        var second = new Node();
        var third = new Node();

        root.Nodes.Add(first);
        root.Nodes.AddRange(new StructureItemBase[] { second, third });

        Assert.Equal(3, root.Nodes.Count);
        Assert.Same(second, root.Nodes[1]);
        Assert.Same(third, root.Nodes[2]);
        Assert.Same(root, third.Parent);
        // Two NextNode steps from the first node reach the third, so the chain crosses from the
        // single Add into the range.
        Assert.Same(third, first.NextNode!.NextNode);
        Assert.Null(third.NextNode);
    }
}
