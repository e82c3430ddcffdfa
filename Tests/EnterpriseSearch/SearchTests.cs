using System.Collections.Generic;
using System.Xml;
using Aras.ES.Common.SAL;
using Aras.ES.Common.VO;
using Aras.ES.Configurations;
using Aras.ES.Helpers;
using Aras.IOM;
using Xunit;

namespace Aras.Tests.EnterpriseSearch;

public class SearchTests
{
    private const string ClusterUrl = "http://127.0.0.1/solr/es-search-tests";

    /// <summary>
    /// Answers like the server for the items the search reads (the cluster url variable and the
    /// agent); any other get finds nothing.
    /// </summary>
    private sealed class SearchServerConnection : ServerConnectionBase
    {
        private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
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
        public override object GetOperatingParameter(string name, object defaultvalue) => defaultvalue;
        public override string GetValidateUserXmlResult() => "<Result><i18nsessioncontext><language_code>en</language_code></i18nsessioncontext></Result>";
    }

    [Fact]
    public void SearchFindsTheQueriedTextOnlyInDocumentsTheUserGroupsMayDiscover()
    {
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
        SearchHelper.Configuration = new Configuration(innovator);
        SearchHelper.QueryText = "pump";
        SearchHelper.StartOffset = 0;
        SearchHelper.Rows = 10;
        SearchHelper.Facets = new List<Facet>();
        SearchHelper.ResultFacets = null;

        Item result = SearchHelper.SearchItems(innovator, new List<string> { "engineers" });

        Item found = result.getItemsByXPath("Relationships/Item[@type='ResultItem']");
        Assert.Equal(1, found.getItemCount());
        Assert.Equal("A1", SearchHelper.GetResultItemPropertyValue(found.getItemByIndex(0), "id"));
        Assert.Equal("Water pump", SearchHelper.GetResultItemPropertyValue(found.getItemByIndex(0), "name"));
    }
}
