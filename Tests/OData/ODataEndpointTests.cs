/*
 * Exercises the OData layer without a server: ODataRules parses a URL against the service root,
 * ProcessODataRequest turns it into AML for an executor and answers with JSON, and BatchRequest
 * reads and writes multipart batches. The executor, id generator and metadata are small classes
 * defined here. The executor records the AML it receives, so tests can check what ran, or that
 * nothing did.
 */
using System.Collections.Specialized;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.OData;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Aras.Tests.OData;

public class ODataEndpointTests
{
    /// <summary>
    /// The trailing slash matters: relative paths resolve under odata/ instead of replacing its
    /// last segment.
    /// </summary>
    private static readonly Uri ServiceRoot = new Uri("http://localhost/server/odata/");

    [Fact]
    public void GetOfAnEntityRunsItsAmlAndAnswersJson()
    {
        var executor = new FakeExecutor("<Item type='Part' id='1'><name>P-1</name></Item>");
        var rules = Rules("GET", "Part('1')?$select=name");

        // The empty first argument is the request body.
        var response = ODataRequestController.ProcessODataRequest(string.Empty, new FakeMetadata(), rules, null!, executor, new FakeGuid(), NullLogger.Instance);

        var sent = executor.Sent!.DocumentElement!;
        // The key in parentheses becomes the id, GET becomes action get, and $select passes
        // through as the select attribute.
        Assert.Equal(("Part", "1", "get", "name"), (sent.GetAttribute("type"), sent.GetAttribute("id"), sent.GetAttribute("action"), sent.GetAttribute("select")));
        Assert.Equal(200, response.StatusCode);
        // The executor's Result is turned into JSON, so the name value appears in the response
        // content.
        Assert.Contains("P-1", response.ResponseContent);
    }

    [Fact]
    public void TheJsonShorthandOfFormatIsAnsweredAndTheServiceRootLeavesOutTheQuery()
    {
        var executor = new FakeExecutor("<Item type='Part' id='1'><name>P-1</name></Item>");

        // $format=json must be accepted rather than rejected as an unknown format.
        var response = ODataRequestController.ProcessODataRequest(string.Empty, new FakeMetadata(), Rules("GET", "Part('1')?$format=json"), null!, executor, new FakeGuid(), NullLogger.Instance);

        Assert.Equal(200, response.StatusCode);
        Assert.Contains("P-1", response.ResponseContent);
        // Even with a query and no path, ServiceRootUrl is the bare root, without the ?$format
        // part.
        Assert.Equal(ServiceRoot, Rules("GET", "?$format=json").ServiceRootUrl);
    }

    [Fact]
    public void AMethodsResultKeepsAValueThatStartsWithAnAt()
    {
        var executor = new FakeExecutor("<Item type='Part' id='1'><name>@home</name><state>Released</state></Item>");

        // A POST to method.PE_Promote calls a server method with the JSON body {}, and the canned
        // result holds a name that starts with @.
        var response = ODataRequestController.ProcessODataRequest("{}", new FakeMetadata(), Rules("POST", "Part('1')/method.PE_Promote"), null!, executor, new FakeGuid(), NullLogger.Instance);

        Assert.Equal(200, response.StatusCode);
        // The value @home must come through as a plain string, with state following right after
        // it.
        Assert.Contains("\"name\":\"@home\",\"state\":\"Released\"", response.ResponseContent);
    }

    [Fact]
    public void PathSegmentsAndResultXPathFollowTheUrl()
    {
        // %20 is unescaped, so the relationship segment is named Part BOM; it has no key, hence
        // null.
        var relationship = Rules("GET", "Part('1')/Part%20BOM");
        Assert.Equal(new[] { (SegmentType.ItemType, "Part", "1"), (SegmentType.ItemType, "Part BOM", (string?)null) },
            relationship.ResourceSegments.Select(s => (s.SegmentType, s.SegmentName, s.KeyValue)));
        // A relationship under a keyed item is read from the Relationships element of the result
        // item.
        Assert.Equal("//Result/Item/Relationships/Item", relationship.ResultXPath);

        // created_by_id is a property and $ref a system segment; the result XPath stops at the
        // property element.
        var reference = Rules("GET", "Part('1')/created_by_id/$ref");
        Assert.Equal(new[] { SegmentType.ItemType, SegmentType.Property, SegmentType.SystemSegment }, reference.ResourceSegments.Select(s => s.SegmentType));
        Assert.Equal("//Result/Item/created_by_id", reference.ResultXPath);

        Assert.Equal(SegmentType.Method, Rules("POST", "Part('1')/method.PE_Promote").ResourceSegments.Last().SegmentType);
        // nothing is neither a property nor a relationship of Part in the metadata below, so
        // resolving the segments throws ItemNotFoundException.
        Assert.Throws<ItemNotFoundException>(() => Rules("GET", "Part('1')/nothing").ResourceSegments);
    }

    [Fact]
    public void InvalidRequestsAreRejectedBeforeAnyAmlRuns()
    {
        var executor = new FakeExecutor(string.Empty);
        // The requests are a POST against a keyed entity, a DELETE on a whole collection, a
        // property read from a collection without a key, and a $select of a property that Part
        // does not have.
        foreach (var (method, path) in new[] { ("POST", "Part('1')"), ("DELETE", "Part"), ("GET", "Part/name"), ("GET", "Part('1')?$select=nothing") })
        {
            Assert.Throws<ArgumentException>(() => ODataRequestController.ProcessODataRequest(
                string.Empty, new FakeMetadata(), Rules(method, path), null!, executor, new FakeGuid(), NullLogger.Instance));
        }

        // Sent is still null, which shows the exceptions came before the executor was ever called.
        Assert.Null(executor.Sent);
        // ProcessException maps an ArgumentException to HTTP 400.
        Assert.Equal(400, ODataRequestController.ProcessException(new ArgumentException("bad"), NullLogger.Instance).StatusCode);
    }

    [Fact]
    public void BatchIsReadIntoPartsAndAnsweredAsMultipart()
    {
        // Lines are joined with CRLF as multipart requires. The batch holds one plain GET part and
        // one changeset whose single request has Content-ID 1, a server-relative POST URL, a Host
        // header and a JSON body.
        var body = string.Join("\r\n",
            "--batch_1", "Content-Type: application/http", "", "GET http://localhost/server/odata/Part('1') HTTP/1.1", "Accept: application/json", "",
            "--batch_1", "Content-Type: multipart/mixed; boundary=changeset_1", "",
            "--changeset_1", "Content-Type: application/http", "Content-ID: 1", "", "POST /server/odata/Part HTTP/1.1", "Host: localhost", "", "{\"name\":\"P-2\"}",
            "--changeset_1--", "--batch_1--", "");

        var batch = BatchRequest.Parse(body, "multipart/mixed; boundary=batch_1");

        var parts = batch.RequestParts.ToList();
        Assert.False(parts[0].ContainsChangesets);
        // A plain part is not a changeset, and its absolute request URI is kept as sent.
        Assert.Equal(("GET", "http://localhost/server/odata/Part('1')"), (parts[0].RequestData.Method, parts[0].RequestData.RequestUri.ToString()));
        var change = Assert.Single(parts[1].Changesets);
        // The relative changeset URL is made absolute with the Host header, and the body after the
        // blank line is kept unchanged.
        Assert.Equal(("1", "http://localhost/server/odata/Part", "{\"name\":\"P-2\"}"), (change.ContentId, change.RequestData.RequestUri.ToString(), change.RequestData.RequestBody));

        // Responses are filled in by hand before the batch response is written; the changeset's
        // content is left unset.
        parts[0].ResponseData.StatusCode = 200;
        parts[0].ResponseData.ResponseContent = "{}";
        change.ResponseData.StatusCode = 201;
        // Each part becomes an HTTP status line inside a multipart body with a new batchresponse_
        // boundary, and the changeset's Content-ID is echoed before its 201 Created status.
        var response = batch.GetODataResponse(false);

        Assert.StartsWith("multipart/mixed; boundary=batchresponse_", response.ContentType);
        Assert.Contains("HTTP/1.1 200 OK", response.ResponseContent);
        Assert.Contains("Content-ID: 1\r\n\r\nHTTP/1.1 201 Created", response.ResponseContent);
    }

    /// <summary>
    /// Builds the rules as the endpoint would for a request: the URL is resolved against
    /// ServiceRoot, there are no headers, and the ASP.NET Core helper parses the query string into
    /// a NameValueCollection.
    /// </summary>
    private static ODataRules Rules(string method, string pathAndQuery)
    {
        var url = new Uri(ServiceRoot, pathAndQuery);
        var query = new NameValueCollection();
        foreach (var (key, value) in Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(url.Query))
        {
            // A key given more than once ends up as one comma-joined value, since
            // StringValues.ToString joins its values with commas.
            query.Add(key, value.ToString());
        }

        return new ODataRules(url, ServiceRoot, method, new NameValueCollection(), query, new FakeMetadata());
    }

    /// <summary>
    /// Keeps the last AML document it was given in Sent and answers every call with the same canned
    /// XML wrapped in the Result of a SOAP envelope; every item is reported as existing.
    /// </summary>
    private sealed class FakeExecutor : IInnovatorRequestsExecutor
    {
        private readonly string _result;

        internal FakeExecutor(string result) => _result = result;

        internal XmlDocument? Sent { get; private set; }

        public XmlDocument ApplyAML(XmlDocument aml, HttpRequestMethod httpMethod)
        {
            Sent = aml;
            var response = new XmlDocument();
            response.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>" + _result + "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return response;
        }

        public bool IsItemExists(string itemTypeName, string id) => true;
    }

    private sealed class FakeGuid : IGuidModule
    {
        /// <summary>
        /// Each method returns a fresh random id of 32 uppercase hex digits.
        /// </summary>
        public string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();
        public string GenerateNewGuidEx(long quantity) => NewId();
        public string CalculateDeterministicId(IEnumerable<string> parts, string salt = "") => NewId();
    }

    /// <summary>Part (name, created_by_id -> User) with the relationship Part BOM.</summary>
    private sealed class FakeMetadata : IODataMetadata
    {
        /// <summary>
        /// Every type name gets the same three properties, in a new dictionary on each call.
        /// </summary>
        public IDictionary<string, InnovatorPropertyInfo> GetPropertiesForItemType(string itemTypeName) => new Dictionary<string, InnovatorPropertyInfo>
        {
            ["id"] = new InnovatorPropertyInfo("id", InnovatorDataType.string_),
            ["name"] = new InnovatorPropertyInfo("name", InnovatorDataType.string_),
            ["created_by_id"] = new InnovatorPropertyInfo("created_by_id", InnovatorDataType.item_, "User"),
        };

        /// <summary>
        /// Only created_by_id points at another type; any other name returns null.
        /// </summary>
        public string GetTypeOfRelatedItem(string itemTypeName, string propertyName) => propertyName == "created_by_id" ? "User" : null!;
        public string GetItemTypeNameById(string itemtypeId) => "Part";
        public bool IsPolymorphic(string itemTypeName) => false;
        /// <summary>
        /// Part BOM is the only relationship, and only Part has it.
        /// </summary>
        public HashSet<string> GetRelationshipsNamesForItemType(string itemTypeName) => itemTypeName == "Part" ? new HashSet<string> { "Part BOM" } : new HashSet<string>();
        public HashSet<string> GetItemPropertiesNamesForItemType(string itemTypeName) => new HashSet<string> { "created_by_id" };
        public HashSet<string> GetPropertiesNamesForItemType(string itemTypeName) => GetPropertiesForItemType(itemTypeName).Keys.ToHashSet();
        public HashSet<string> GetXPropertiesNamesForItemType(string itemTypeName) => new HashSet<string>();
        public HashSet<string> GetPropertiesAndXPropertiesNamesForItemType(string itemTypeName) => GetPropertiesNamesForItemType(itemTypeName);
        public HashSet<string> GetAllPropertiesAndRelationshipsNamesForItemType(string itemTypeName) => GetPropertiesNamesForItemType(itemTypeName).Concat(GetRelationshipsNamesForItemType(itemTypeName)).ToHashSet();
        public HashSet<string> GetItemPropertiesAndRelationshipsNamesForItemType(string itemTypeName) => GetItemPropertiesNamesForItemType(itemTypeName).Concat(GetRelationshipsNamesForItemType(itemTypeName)).ToHashSet();
        public bool IsItemTypeVersionable(string itemTypeName) => false;
        public string GetDisplayNameForRelationship(string relationshipName, XmlNode itemNode) => relationshipName;
    }
}
