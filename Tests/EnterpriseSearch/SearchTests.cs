/*
 * Tests the enterprise search helpers, indexing and settings against an in-process search service
 * and fake server connections. Documents are added straight to the search core, or produced by
 * ServerMethods.InternalReindex, which reads the configuration, queue, files and roots from
 * IndexingServerConnection. SearchHelper keeps its configuration and query in static fields, so
 * the Search helper sets each one before every search. Each test uses its own core URL, so their
 * indexes stay apart.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Aras.ES;
using Aras.ES.Common.SAL;
using Aras.ES.Common.VO;
using Aras.ES.Configurations;
using Aras.ES.Helpers;
using Aras.IOM;
using Xunit;

namespace Aras.Tests.EnterpriseSearch;

public class SearchTests
{
    /// <summary>
    /// The Variable item returns this URL as the cluster address, and the documents are added under
    /// the same URI, so the search helper reaches the core these documents are in.
    /// </summary>
    private const string ClusterUrl = "http://127.0.0.1/solr/es-search-tests";

    /// <summary>
    /// Answers like the server for the items the search reads (the cluster url variable and the
    /// agent); any other get finds nothing.
    /// </summary>
    private sealed class SearchServerConnection : ServerConnectionBase
    {
        /// <summary>
        /// {0} is filled with the body by string.Format in CallAction.
        /// </summary>
        private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            // The answer depends only on the type attribute of the request's root item, whatever
            // the action.
            string type = inDom.DocumentElement.GetAttribute("type");
            string body = type switch
            {
                "Variable" => $"<Result><Item type='Variable' id='1'><value>{ClusterUrl}</value></Item></Result>",
                "ES_Agent" => "<Result><Item type='ES_Agent' id='2'><crypto_pwd>secret</crypto_pwd></Item></Result>",
                _ => $"<SOAP-ENV:Fault><faultcode>0</faultcode><faultstring>No items of type {type} found.</faultstring></SOAP-ENV:Fault>",
            };
            outDom.LoadXml(string.Format(Envelope, body));
        }

        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        /// <summary>
        /// Every operating parameter comes back as its default, so the code under test runs with
        /// its own defaults.
        /// </summary>
        public override object GetOperatingParameter(string name, object defaultvalue) => defaultvalue;
        public override string GetValidateUserXmlResult() => "<Result><i18nsessioncontext><language_code>en</language_code></i18nsessioncontext></Result>";
    }

    [Fact]
    public void SearchFindsTheQueriedTextOnlyInDocumentsTheUserGroupsMayDiscover()
    {
        // Of the three documents, A1 and C3 may be discovered by engineers and B2 by managers.
        // Only A1 and B2 contain "pump" in their names.
        var coreUrl = new System.Uri(ClusterUrl);
        InProcessSearchService.AddDocument(coreUrl, new Dictionary<string, string[]> {
            ["id"] = new[] { "A1" }, ["aes_doc_type"] = new[] { "Part" }, ["aes_can_disc"] = new[] { "engineers" },
            ["ai_t_s_name"] = new[] { "Water pump" }, ["ai_d_s_state"] = new[] { "Released" } });
        InProcessSearchService.AddDocument(coreUrl, new Dictionary<string, string[]> {
            ["id"] = new[] { "B2" }, ["aes_doc_type"] = new[] { "Part" }, ["aes_can_disc"] = new[] { "managers" },
            ["ai_t_s_name"] = new[] { "Oil pump" } });
        InProcessSearchService.AddDocument(coreUrl, new Dictionary<string, string[]> {
            ["id"] = new[] { "C3" }, ["aes_doc_type"] = new[] { "Part" }, ["aes_can_disc"] = new[] { "engineers" },
            ["ai_t_s_name"] = new[] { "Valve" } });
        var innovator = new Innovator(new SearchServerConnection());
        // These fields are static and carry over from earlier searches, so all of them are set
        // here, and ResultFacets is cleared.
        SearchHelper.Configuration = new Configuration(innovator);
        SearchHelper.QueryText = "pump";
        SearchHelper.StartOffset = 0;
        SearchHelper.Rows = 10;
        SearchHelper.Facets = new List<Facet>();
        SearchHelper.ResultFacets = null;

        // Searching as the engineers group leaves A1 as the only match: B2 matches the text but is
        // only discoverable by managers, and C3 is discoverable but has no "pump".
        Item result = SearchHelper.SearchItems(innovator, new List<string> { "engineers" });

        Item found = result.getItemsByXPath("Relationships/Item[@type='ResultItem']");
        Assert.Equal(1, found.getItemCount());
        Assert.Equal("A1", SearchHelper.GetResultItemPropertyValue(found.getItemByIndex(0), "id"));
        Assert.Equal("Water pump", SearchHelper.GetResultItemPropertyValue(found.getItemByIndex(0), "name"));
    }

    /// <summary>
    /// Answers as the server does for the indexing agent and the search: the indexed configuration
    /// (Part items under Part roots, with their files), the queue of items to index as
    /// ES_FetchItemsToIndex gives it (the items not yet marked indexed by ES_SetIndexedHandler), the
    /// files of the roots (ES_GetIndexedsHandler) and the roots of a file (ES_GetRootsHandler) as FileRoots
    /// links them, the items and a file's content.
    /// </summary>
    private sealed class IndexingServerConnection : ServerConnectionBase
    {
        private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        /// <summary>
        /// One configuration rooted at Part (PT). Its indexed Part type has name and state, both
        /// searchable, with state also a facet, plus one ES_IndexedFile relationship, IF1.
        /// </summary>
        private const string Configuration = "<Result><Item type='ES_IndexedConfiguration' id='C1'><root_type name='Part'>PT</root_type><Relationships>"
            + "<Item type='ES_IndexedConfigurationType'><related_id><Item type='ES_IndexedType' id='T1'><indexed_type><Item type='ItemType' id='PT'><name>Part</name><Relationships>"
            + "<Item type='Property'><name>name</name><data_type>string</data_type></Item><Item type='Property'><name>state</name><data_type>string</data_type></Item></Relationships></Item></indexed_type>"
            + "<Relationships><Item type='ES_IndexedProperty'><property_name>name</property_name><is_search>1</is_search></Item>"
            + "<Item type='ES_IndexedProperty'><property_name>state</property_name><is_search>1</is_search><is_facet>1</is_facet></Item></Relationships></Item></related_id></Item>"
            + "<Item type='ES_IndexedFile' id='IF1' /></Relationships></Item></Result>";

        private readonly string clusterUrl;
        private readonly Dictionary<string, string> items = new Dictionary<string, string>
        {
            ["P1"] = "<Item type='Part' id='P1'><name>Water pump</name><state>Released</state></Item>",
            ["P2"] = "<Item type='Part' id='P2'><name>Oil pump</name><state>Preliminary</state></Item>",
            ["F1"] = "<Item type='File' id='F1'><filename>notes.txt</filename></Item>",
        };
        /// <summary>
        /// Ids that ES_SetIndexedHandler marked indexed, in call order. The fetch arm skips them,
        /// so the queue shrinks as pages are indexed.
        /// </summary>
        public readonly List<string> Indexed = new List<string>();
        /// <summary>
        /// The root items linked to file F1. It starts with P1, and a test may add more before
        /// indexing.
        /// </summary>
        public readonly List<string> FileRoots = new List<string> { "P1" };
        /// <summary>
        /// The last AML document the connection received, so a test can inspect what was applied.
        /// </summary>
        public XmlDocument? AppliedAml;

        public IndexingServerConnection(string clusterUrl)
        {
            this.clusterUrl = clusterUrl;
        }

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            XmlElement request = inDom.DocumentElement!;
            string type = request.GetAttribute("type");
            // The arms are tried in order and the first match wins. That is why the get of the
            // ItemType named ItemType must come before the plain ItemType get, which answers every
            // other ItemType get with the File item type.
            string body = (request.GetAttribute("action"), type) switch
            {
                (_, "Variable") => $"<Result><Item type='Variable' id='1'><value>{clusterUrl}</value></Item></Result>",
                (_, "ES_Agent") => "<Result><Item type='ES_Agent' id='2'><crypto_pwd>secret</crypto_pwd></Item></Result>",
                (_, "ES_IndexedConfiguration") => Configuration,
                ("get", "ItemType") when request.SelectSingleNode("name")?.InnerText == "ItemType" => "<Result><Item type='ItemType' id='IT'><label>Item Type</label></Item></Result>",
                ("get", "ItemType") => "<Result><Item type='ItemType' id='FT'><name>File</name><Relationships><Item type='Property'><name>filename</name><data_type>string</data_type></Item></Relationships></Item></Result>",
                ("ES_FetchItemsToIndex", "Part") => "<Result>" + string.Concat(new[] { "P1", "P2" }.Where(id => !Indexed.Contains(id))
                    .Take(int.Parse(request.GetAttribute("pagesize"))).Select(id => $"<Item type='Part' id='{id}'><indexed_on is_null='1' /><modified_on>2026-01-01T00:00:00</modified_on></Item>")) + "</Result>",
                ("ES_SetIndexedHandler", _) => SetIndexed(request.GetAttribute("idlist")),
                ("ES_GetIndexedsHandler", "Method") when request.SelectSingleNode("indexedType")?.InnerText == "File" => "<Result>" + string.Concat(request.SelectSingleNode("idlist")!.InnerText.Split(',')
                    .Where(FileRoots.Contains).Select(id => $"<Item id='{id}'><indexed file_type='TXT'>F1</indexed></Item>")) + "</Result>",
                ("ES_GetRootsHandler", "Method") => "<Result><Item id='F1'>" + string.Concat(FileRoots.Select(id => $"<root>{id}</root>")) + "</Item></Result>",
                ("get", _) when items.ContainsKey(request.GetAttribute("id")) => "<Result>" + items[request.GetAttribute("id")] + "</Result>",
                _ when request.LocalName == "AML" => Apply(inDom),
                _ => $"<SOAP-ENV:Fault><faultcode>0</faultcode><faultstring>No items of type {type} found.</faultstring></SOAP-ENV:Fault>",
            };
            outDom.LoadXml(string.Format(Envelope, body));
        }

        private string SetIndexed(string idList)
        {
            // Each comma-separated id is appended as it comes, and the ids keep their order.
            Indexed.AddRange(idList.Split(','));
            return "<Result />";
        }

        private string Apply(XmlDocument aml)
        {
            AppliedAml = aml;
            return "<Result>" + aml.DocumentElement!.InnerXml + "</Result>";
        }

        /// <summary>
        /// Every file reads as the same text, which contains both "gasket" and "pump".
        /// </summary>
        public override Stream GetFileStream(Item fileItem) => new MemoryStream(Encoding.UTF8.GetBytes("Fit the new gasket before the pump is closed."));
        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        public override object GetOperatingParameter(string name, object defaultvalue) => defaultvalue;
        public override string GetValidateUserXmlResult() => "<Result><i18nsessioncontext><language_code>en</language_code></i18nsessioncontext></Result>";
    }

    /// <summary>
    /// InternalReindex takes its action and page size from properties of a Method item, and
    /// searches through an in-process service bound to the same connection.
    /// </summary>
    private static Item Reindex(Innovator innovator, IndexingServerConnection connection, string action, int pageSize)
    {
        Item context = innovator.newItem("Method");
        context.setProperty("action", action);
        context.setProperty("page_size", pageSize.ToString());
        return ServerMethods.InternalReindex(context, new InProcessSearchService(connection));
    }

    private static Item Search(Innovator innovator, string text)
    {
        SearchHelper.Configuration = new Configuration(innovator);
        SearchHelper.QueryText = text;
        SearchHelper.StartOffset = 0;
        SearchHelper.Rows = 10;
        SearchHelper.Facets = new List<Facet>();
        SearchHelper.ResultFacets = null;
        // The groups come from the current user through GetUserGroups, not from a fixed list as in
        // the first test.
        return SearchHelper.SearchItems(innovator, SearchHelper.GetUserGroups(innovator, null));
    }

    [Fact]
    public void AReindexOfTheRootQueueIndexesTheServersFetchedPagesAndTheSearchFindsThemWithFacets()
    {
        var connection = new IndexingServerConnection("http://127.0.0.1/solr/es-reindex-tests");
        var innovator = new Innovator(connection);

        // With page size 1, each run indexes one queued part: P1 on the first run, P2 on the
        // second.
        Assert.False(Reindex(innovator, connection, "IndexCurrentRootQueue", 1).isError());
        Assert.False(Reindex(innovator, connection, "IndexCurrentRootQueue", 1).isError());

        // Both parts were marked indexed, in the order they were fetched.
        Assert.Equal(new[] { "P1", "P2" }, connection.Indexed);
        Item result = Search(innovator, "pump");
        // Both parts contain "pump" in their names, so both are found.
        Assert.Equal(2, result.getItemsByXPath("Relationships/Item[@type='ResultItem']").getItemCount());
        Item state = result.getItemsByXPath("Relationships/Item[@type='Facet' and name='state']/Relationships/Item[@type='Property']");
        // The state facet holds one value per part. Sorting descending gives Released then
        // Preliminary, whatever order the facet returns them in.
        Assert.Equal(new[] { "Released", "Preliminary" }, Enumerable.Range(0, state.getItemCount()).Select(i => state.getItemByIndex(i).getProperty("name")).OrderByDescending(x => x));
        // The aes_doc_type facet counts both indexed documents as Part.
        Assert.Equal("2", result.getItemsByXPath("Relationships/Item[@type='Facet' and name='aes_doc_type']/Relationships/Item[name='Part']").getProperty("value"));
    }

    [Fact]
    public void AFileIndexedFromTheChildrenQueueIsFoundByItsTextWithItsOneRootItem()
    {
        var connection = new IndexingServerConnection("http://127.0.0.1/solr/es-file-tests");
        var innovator = new Innovator(connection);
        Reindex(innovator, connection, "IndexCurrentRootQueue", 10);
        // Clearing the record makes the fake server treat both parts as not yet indexed again.
        connection.Indexed.Clear();

        Assert.False(Reindex(innovator, connection, "IndexCurrentChildrenQueue", 10).isError());

        Item result = Search(innovator, "gasket");
        // Selects the aes_root_ids values that differ from the result item's own id, which leaves
        // only the roots of the file that was found.
        Item rootIds = result.getItemsByXPath("Relationships/Item[@type='ResultItem']/Relationships/Item[@type='Property' and name='aes_root_ids']/Relationships/Item[@type='Property' and not(value=../../../Item[@type='Property' and name='id']/value)]");
        Assert.Equal("P1", rootIds.getProperty("value"));
        // The root id is read back through GetItems, which searches by id with the user's groups.
        Item root = SearchHelper.GetItems(innovator, new List<string> { rootIds.getProperty("value") }, SearchHelper.GetUserGroups(innovator, null));
        Assert.Equal("Water pump", SearchHelper.GetResultItemPropertyValue(root.getItemsByXPath("Relationships/Item[@type='ResultItem']"), "name"));
    }

    [Fact]
    public void AFileLinkedFromRootsOnTwoChildrenPagesIsFoundWithBothRootItems()
    {
        var connection = new IndexingServerConnection("http://127.0.0.1/solr/es-file-roots-tests");
        var innovator = new Innovator(connection);
        // With P2 added, F1 has two roots, P1 and P2.
        connection.FileRoots.Add("P2");

        // With page size 1, the children queue and the root queue are run in turn twice, so F1 is
        // reached from the roots of two separate pages.
        for (int i = 0; i < 2; i++)
        {
            Assert.False(Reindex(innovator, connection, "IndexCurrentChildrenQueue", 1).isError());
            Assert.False(Reindex(innovator, connection, "IndexCurrentRootQueue", 1).isError());
        }

        Item result = Search(innovator, "gasket");
        Item rootIds = result.getItemsByXPath("Relationships/Item[@type='ResultItem']/Relationships/Item[@type='Property' and name='aes_root_ids']/Relationships/Item[@type='Property' and not(value=../../../Item[@type='Property' and name='id']/value)]");
        List<string> ids = Enumerable.Range(0, rootIds.getItemCount()).Select(i => rootIds.getItemByIndex(i).getProperty("value")).ToList();
        // The file's root list holds both roots, P1 then P2, so the roots from the later page were
        // added to the earlier ones.
        Assert.Equal(new[] { "P1", "P2" }, ids);
        Item roots = SearchHelper.GetItems(innovator, ids, SearchHelper.GetUserGroups(innovator, null)).getItemsByXPath("Relationships/Item[@type='ResultItem']");
        // Names are sorted before the comparison, so the order GetItems returns does not matter.
        Assert.Equal(new[] { "Oil pump", "Water pump" }, Enumerable.Range(0, roots.getItemCount()).Select(i => SearchHelper.GetResultItemPropertyValue(roots.getItemByIndex(i), "name")).OrderBy(x => x));
    }

    [Fact]
    public void TheDefaultTopFacetsAreAddedToTheSettings()
    {
        var connection = new IndexingServerConnection("http://127.0.0.1/solr/es-settings-tests");

        // AddDefaultTopFacets sends AML, which the connection records in AppliedAml and echoes
        // back.
        Item added = PreferenceHelper.AddDefaultTopFacets(new Innovator(connection), "S1");

        Assert.False(added.isError());
        XmlNodeList facets = connection.AppliedAml!.SelectNodes("/AML/Item[@action='add']")!;
        Assert.NotEmpty(facets.Cast<XmlElement>());
        // Each added facet item must point at the settings item S1 through source_id.
        Assert.All(facets.Cast<XmlElement>(), facet => Assert.Equal("S1", facet.SelectSingleNode("source_id")?.InnerText));
    }
}
