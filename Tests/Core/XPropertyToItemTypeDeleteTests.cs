/*
 * Each test pairs a before-delete handler with its after-delete handler and shares one
 * RequestState between them. The before handler reads the link rows (source_id, related_id) from
 * the fake database into the state. The after handler reads them back and removes each pair
 * through IXProperties, which records its arguments. Both tests delete the two links in a single
 * request and expect both pairs removed, in row order.
 */
using System.Xml;
using Aras.Server.Core;
using Xunit;
using Aras.Tests.Shared;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class XPropertyToItemTypeDeleteTests
{
    /// <summary>
    /// Each relationship type lookup answers a type whose instance data is the lookup's second
    /// argument.
    /// </summary>
    private static readonly ICacheRelationshipType RelationshipTypes =
        Fake.Of<ICacheRelationshipType>((m, a) => new RelationshipTypeInfo(instanceData: (string)a![1]!));

    /// <summary>
    /// The two link ids deleted together.
    /// </summary>
    private static readonly List<string> Links = ["10000000000000000000000000000001", "10000000000000000000000000000002"];

    private static XmlDocument Request(string type)
    {
        var inDom = new XmlDocument();
        // A delete of both links at once, with their ids joined by commas in idlist.
        inDom.LoadXml($"<Item type='{type}' action='delete' idlist='{string.Join(",", Links)}' />");
        return inDom;
    }

    [Fact]
    public void DeletingTwoLinksOfOneItemTypeInOneRequestRemovesBothOfItsProperties()
    {
        // Both deleted links belong to the ItemType IT.
        var database = new RowsDatabase(["source_id", "related_id"], ["IT", "P1"], ["IT", "P2"]);
        // Answers a definition for each requested id, using that id as the definition's id and
        // name.
        var definitions = Fake.Of<ICacheXProperties>((m, a) => ((IEnumerable<string>)a![0]!).ToDictionary(id => id, id => new PropertyInfo(id: id, name: id)));
        var removed = new List<string>();
        // Records the first argument and the removed property's id for each removal.
        var xProperties = Fake.Of<IXProperties>((m, a) => { removed.Add($"{a![0]} {((PropertyInfo)a[1]!).Id}"); return null; });
        // The before handler must run first, on this same state, for the after handler to find the
        // pairs.
        var requestState = new RequestState();
        var inDom = Request("ItemType_xPropertyDefinition");

        new XPropertyToItemTypeBeforeDelete(definitions, RelationshipTypes, database.AsDatabase(), Errors, requestState)
            .Main(inDom, new XmlDocument(), new OnBeforeDeleteEventArgs(Links[0], Links));
        new XPropertyToItemTypeAfterDelete(requestState, xProperties).Main(inDom, new XmlDocument(), new OnAfterDeleteEventArgs(Links[0], Links));

        // Each link's row has to give its own removal, so P2 is not lost behind P1.
        Assert.Equal(new[] { "IT P1", "IT P2" }, removed);
    }

    [Fact]
    public void DeletingTwoLinksOfOneTreeInOneRequestTakesTheTreeFromBothItemTypes()
    {
        // Both deleted links belong to the tree T.
        var database = new RowsDatabase(["source_id", "related_id"], ["T", "IT1"], ["T", "IT2"]);
        // Any item type lookup answers a type whose id and name are the lookup's second argument.
        var itemTypes = Fake.Of<ICacheItemType>((m, a) => new ItemTypeInfo(id: (string)a![1]!, name: (string)a[1]));
        var removed = new List<string>();
        // Records the tree and each item type it is taken from.
        var xProperties = Fake.Of<IXProperties>((m, a) => { removed.Add($"{a![0]} {((ItemTypeInfo)a[1]!).Id}"); return null; });
        var requestState = new RequestState();
        var inDom = Request("xClassificationTree_ItemType");

        new XTreeToItemTypeBeforeDelete(itemTypes, RelationshipTypes, requestState, database.AsDatabase(), Errors)
            .Main(inDom, new XmlDocument(), new OnBeforeDeleteEventArgs(Links[0], Links));
        new XTreeToItemTypeAfterDelete(requestState, xProperties).Main(inDom, new XmlDocument(), new OnAfterDeleteEventArgs(Links[0], Links));

        // Each of the two rows for tree T is expected to give its own removal.
        Assert.Equal(new[] { "T IT1", "T IT2" }, removed);
    }
}
