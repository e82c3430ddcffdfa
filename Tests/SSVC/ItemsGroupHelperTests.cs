/*
 * Checks how items are grouped with their discussion feeds, using a fake item lookup that answers
 * every query from a fixed document. The first test gives two parts with a definition each and
 * reads back, per group, its item keys, feed ids and file selector ids. The second runs the
 * grouping twice with one template cache, so the second run is served by what the first stored.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using Aras.Tests.QueryBuilder;
using Xunit;

namespace Aras.Tests.SSVC;

public class ItemsGroupHelperTests
{
    /// <summary>
    /// The feed lookup answers, as the database would, one discussion definition per item, each
    /// with its own feed and that feed's file selector.
    /// </summary>
    private const string Feeds =
        "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>" +
        "<Item type='DiscussionDefinition'><item_config_id>C1</item_config_id><Relationships>" +
        "<Item type='Feed'><id type='Feed'>F1</id><Relationships><Item type='FileSelector'><id>S1</id></Item></Relationships></Item>" +
        "</Relationships></Item>" +
        "<Item type='DiscussionDefinition'><item_config_id>C2</item_config_id><Relationships>" +
        "<Item type='Feed'><id type='Feed'>F2</id><Relationships><Item type='FileSelector'><id>S2</id></Item></Relationships></Item>" +
        "</Relationships></Item>" +
        "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>";

    [Fact]
    public void EachItemWithItsOwnDiscussionGetsOnlyItsOwnFeedsAndFileSelectors()
    {
        // Every lookup returns both definitions whatever was asked, so the grouping itself must
        // sort each feed to the item whose config id it carries.
        var getItem = MacConditionSqlTests.Fake.Of<IGetItem>((m, a) =>
        {
            ((XmlDocument)a![1]!).LoadXml(Feeds);
            return null;
        });
        var items = new XmlDocument();
        items.LoadXml("<Result>" +
            "<Item type='Part'><itemtype>PART</itemtype><config_id>C1</config_id><generation>1</generation></Item>" +
            "<Item type='Part'><itemtype>PART</itemtype><config_id>C2</config_id><generation>1</generation></Item>" +
            "</Result>");

        var groups = ItemsGroupHelper.GetItemsGroups(getItem, items.DocumentElement!.ChildNodes, false, false, new FeedTemplateCache());

        // Each group reduces to its config ids, feed ids and selector ids joined by colons; C1
        // pairing with F1 and S1 but never F2 shows no feed leaks between items.
        Assert.Equal(new[] { "C1:F1:S1", "C2:F2:S2" }, groups.Select(g => string.Join(",", g.itemsList.Keys) + ":" +
            string.Join(",", g.groupFeeds.Cast<XmlNode>().Select(f => f.SelectSingleNode("id")!.InnerText)) + ":" +
            string.Join(",", g.groupFeeds.Cast<XmlNode>().SelectMany(f => BoardFeed.GetFileSelectors(0, false, f)).Select(s => s.FileSelectorId))));
    }

    [Fact]
    public void ASharedGroupWhoseTemplatesAreCachedKeepsTheConfiguredDepths()
    {
        // Answers a template query with one template of depth 3 and feed template T1, and any
        // other query with an empty result.
        var getItem = MacConditionSqlTests.Fake.Of<IGetItem>((m, a) =>
        {
            ((XmlDocument)a![1]!).LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>" +
                (((XmlDocument)a[0]!).DocumentElement!.GetAttribute("type") == "DiscussionTemplate"
                    ? "<Item type='DiscussionTemplate'><item_selection_depth>3</item_selection_depth><Relationships><Item type='FeedTemplate'><id type='FeedTemplate'>T1</id></Item></Relationships></Item>"
                    : "") + "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return null;
        });
        var items = new XmlDocument();
        items.LoadXml("<Result><Item type='Part'><itemtype>PART</itemtype><config_id>C1</config_id><generation>1</generation></Item></Result>");
        var cache = new FeedTemplateCache();

        // This first run fills the cache; its groups are not checked.
        ItemsGroupHelper.GetItemsGroups(getItem, items.DocumentElement!.ChildNodes, true, false, cache);

        // The second run, given the same cache, must still report depth 3, so the depth survives
        // being read from the cache.
        Assert.Equal(3, ItemsGroupHelper.GetItemsGroups(getItem, items.DocumentElement!.ChildNodes, true, false, cache).Single().ItemSelDepth);
    }
}
