/*
 * Runs the parts of an OData batch changeset held in an XML item. Each part carries a method, a
 * URL, a service root, headers, a body and a content id. Parts run in document order, and after
 * each one the resulting item id is stored under "$" plus the part's content id. Later parts have
 * such "$" references replaced in their JSON body and their URL segments before they run. Each
 * part's content id, response content, status code and headers are appended to the SOAP result in
 * the same order.
 */
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.OData;
using Aras.IOM;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Aras.Server.Core
{
    internal class ODataBatchChangesetExecute : IInternalMethod
    {
        private readonly IODataMetadata _metadata;
        private readonly IApplyItem _applyItem;
        private readonly IGetItem _getItem;
        private readonly IGuidModule _guid;
        private readonly IServerConnection _serverConnection;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// OData system segments that begin with "$" but must never be treated as content id
        /// references in URLs.
        /// </summary>
        private static readonly string[] SystemSegmentsNames = new string[]
        {
            "$batch", "$crossjoin", "$all", "$entity", "$root", "$id", "$metadata", "$count",
        };

        public ODataBatchChangesetExecute(
            IApplyItem applyItem,
            IGetItem getItem,
            IGuidModule guid,
            IODataMetadata metadata,
            IServerConnection serverConnection,
            ILogger<ODataBatchChangesetExecute> logger)
        {
            this._applyItem = applyItem;
            this._getItem = getItem;
            this._guid = guid;
            this._metadata = metadata;
            this._serverConnection = serverConnection;
            this._logger = logger;
        }

        /// <summary>
        /// Rules come from the part's request_method, request_url, service_root and header
        /// children, and the query string is parsed from the request URL; new Uri throws on a
        /// relative or malformed URL.
        /// </summary>
        private static IODataRules GetOdataRulesForChangesetPart(XmlNode changesetPart, IODataMetadata metadata)
        {
            string method = XmlItem.GetItemProperty(changesetPart, "request_method");
            Uri requestUrl = new Uri(XmlItem.GetItemProperty(changesetPart, "request_url"));
            Uri requestServiceRoot = new Uri(XmlItem.GetItemProperty(changesetPart, "service_root"));
            NameValueCollection headers = new NameValueCollection();
            foreach (XmlElement header in changesetPart.SelectNodes("./headers/header"))
            {
                headers.Add(header.GetAttribute("name"), header.GetAttribute("value"));
            }
            return new ODataRules(requestUrl, requestServiceRoot, method, headers, HttpUtility.ParseQueryString(requestUrl.Query), metadata);
        }

        internal static string GetItemId(IODataResponse oDataresponse)
        {
            return GetItemId(oDataresponse.ResponseContent, oDataresponse.Headers);
        }

        internal static string GetItemId(string itemContent, NameValueCollection headers)
        {
            // For the POST, PATCH, PUT and DELETE requests, the Location/OData-EntityId headers are used if it's possible. Otherwise, the `@odata.id` property is used from the response body.
            if (!string.IsNullOrWhiteSpace(headers["Location"])) // This header is used for POST requests
            {
                Uri locationUrl = new Uri(headers["Location"]);
                return locationUrl.Segments.Last();
            }

            if (!string.IsNullOrWhiteSpace(headers["OData-EntityId"])) // This header is used for PATCH, PUT and DELETE requests
            {
                Uri odataEntityIdUrl = new Uri(headers["OData-EntityId"]);
                return odataEntityIdUrl.Segments.Last();
            }

            if (string.IsNullOrWhiteSpace(itemContent))
            {
                // An empty result means no id, and body substitution skips empty mapped values.
                return string.Empty;
            }

            JObject jsonResponse;
            try
            {
                jsonResponse = JObject.Parse(itemContent);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // This is not a JSON and due to this, this is not an item response
                return string.Empty;
            }

            if (jsonResponse["@odata.id"] != null)
            {
                return jsonResponse["@odata.id"].ToString();
            }
            string itemContext = jsonResponse["@odata.context"]?.ToString();
            string id = jsonResponse["id"]?.ToString();
            if (string.IsNullOrWhiteSpace(itemContext) || string.IsNullOrWhiteSpace(id))
            {
                return string.Empty;
            }
            // Captures the entity set between "$metadata#" and "/$entity", e.g. context
            // ".../$metadata#Part/$entity" with id "ABC" gives "Part('ABC')".
            Regex rx = new Regex(@".*\/\$metadata#(.*)\/\$entity");
            string itemType = rx.Match(itemContext).Groups[1].Value;
            return string.Format(CultureInfo.InvariantCulture, "{0}('{1}')", itemType, id);
        }

        internal static XmlNode UpdateChangesetPartDataByReferences(XmlNode changesetPart, IDictionary<string, string> contentIdToItemIdMapping)
        {
            // Works on a deep clone so the caller's changeset part stays unchanged.
            XmlElement changesetPartUpdated = (XmlElement)changesetPart.CloneNode(true);
            Uri requestUrl = new Uri(XmlItem.GetItemProperty(changesetPartUpdated, "request_url"));
            string body = XmlItem.GetItemProperty(changesetPartUpdated, "request_body");
            // Updates the content id references in the body
            if (!string.IsNullOrWhiteSpace(body) && JSONBuilder.IsValidJSONString(body))
            {
                JObject jsonBody = JObject.Parse(body);
                // "$..*" visits every descendant token, and only string values starting with "$"
                // are looked up, e.g. {"source_id":"$1"} with "$1" mapped to "Part('ABC')" becomes
                // {"source_id":"Part('ABC')"}; the whole value must match a key exactly.
                foreach (JValue jsonTypeProperty in jsonBody.SelectTokens("$..*").Where(token => token.Type == JTokenType.String && token.Value<string>().StartsWith("$", StringComparison.Ordinal)))
                {
                    contentIdToItemIdMapping.TryGetValue(jsonTypeProperty.Value.ToString(), out string value);
                    if (!string.IsNullOrEmpty(value))
                    {
                        jsonTypeProperty.Value = value;
                    }
                }
                XmlItem.SetItemProperty(changesetPartUpdated, "request_body", JsonSerializeHelper.SerializeJObject(jsonBody, Newtonsoft.Json.Formatting.Indented));
            }
            //Updates the content id references in the url
            List<string> segments = new List<string>(requestUrl.Segments);
            // The " /" strings need to be cut off if exist, as we work with all segments as IDs
            segments = segments.Select(s => s.Trim('/'))
                // Filter out whitespaces and "/" segments, which appear in some cases
                .Where(s => !string.IsNullOrWhiteSpace(s))
                // Replaces content ID, i.e. every string starting with "$"
                .Select(s => (SystemSegmentsNames.Contains(s, StringComparer.Ordinal) || !contentIdToItemIdMapping.TryGetValue(s, out string value)) ? s : value)
                .ToList();
            string url = requestUrl.AbsoluteUri.Replace(requestUrl.AbsolutePath, string.Empty);
            if (!string.IsNullOrWhiteSpace(requestUrl.Query))
            {
                url = url.Replace(requestUrl.Query, string.Empty);
            }
            url = $"{url}/{string.Join("/", segments)}";
            url += requestUrl.Query;
            XmlItem.SetItemProperty(changesetPartUpdated, "request_url", url);
            return changesetPartUpdated;
        }

        private static void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom, IApplyItem applyItem, IGetItem getItem, IServerConnection serverConnection, IGuidModule guid, IODataMetadata metadata, Microsoft.Extensions.Logging.ILogger logger)
        {
            XmlElement resultNode = Soap.MakeBordersImplementation(outDom);
            IDictionary<string, string> contentIdDictionary = new Dictionary<string, string>();
            var odataReqExec = new InnovatorRequestsExecutorForInternalMethods(applyItem, getItem);
            // Parts are read from a copy of the input with whitespace not preserved, so inDom
            // itself is never modified.
            XmlDocument userInDom = BaseXml.CreateNewXMLDocument();
            userInDom.PreserveWhitespace = false;
            XmlHelper.LoadXml(userInDom, inDom.OuterXml);
            XmlNodeList changesetParts = userInDom.SelectNodes("./Item/changeset/changeset_part");
            // At least one changeset_part is required; the first one runs without substitution
            // because no ids have been recorded yet.
            XmlNode firstChangesetPart = changesetParts[0];
            IODataRules rules = GetOdataRulesForChangesetPart(firstChangesetPart, metadata);
            string body = XmlItem.GetItemProperty(firstChangesetPart, "request_body");
            string contentId = XmlItem.GetItemProperty(firstChangesetPart, "content_id");
            IODataResponse oDataresponse = ODataRequestController.ProcessODataRequest(body, metadata, rules, serverConnection, odataReqExec, guid, logger);

            AddODataResponseToResult(resultNode, oDataresponse, contentId);
            // The key is the content id with a "$" prefix, e.g. content id "1" becomes "$1", which
            // matches references in later bodies and URLs.
            contentIdDictionary[$"${contentId}"] = GetItemId(oDataresponse);

            // Each later part sees the ids of all earlier parts, and a repeated content id
            // overwrites the earlier mapping.
            for (int i = 1; i < changesetParts.Count; i++)
            {
                XmlNode cangesetPartUpdated = UpdateChangesetPartDataByReferences(changesetParts[i], contentIdDictionary);
                rules = GetOdataRulesForChangesetPart(cangesetPartUpdated, metadata);
                body = XmlItem.GetItemProperty(cangesetPartUpdated, "request_body");
                contentId = XmlItem.GetItemProperty(cangesetPartUpdated, "content_id");
                oDataresponse = ODataRequestController.ProcessODataRequest(body, metadata, rules, serverConnection, odataReqExec, guid, logger);

                contentIdDictionary[$"${contentId}"] = GetItemId(oDataresponse);
                AddODataResponseToResult(resultNode, oDataresponse, contentId);
            }
        }

        /// <summary>
        /// Response headers are written as name/value header elements, mirroring the header format
        /// that GetOdataRulesForChangesetPart reads from input parts.
        /// </summary>
        private static void AddODataResponseToResult(XmlNode resultNode, IODataResponse oDataResponse, string contentId)
        {
            XmlElement changesetResult = BaseXml.AppendNewNode(resultNode, "changeset_part_result");
            XmlItem.SetItemProperty(changesetResult, "content_id", contentId);
            XmlItem.SetItemProperty(changesetResult, "response_content", oDataResponse.ResponseContent);
            XmlItem.SetItemProperty(changesetResult, "status_code", oDataResponse.StatusCode.ToString(CultureInfo.InvariantCulture));
            XmlElement headers = BaseXml.AppendNewElementIfNotExist(changesetResult, "headers");
            NameValueCollection responseHeaders = oDataResponse.GetResponseHeaders();
            foreach (string header in responseHeaders.Keys)
            {
                XmlElement el = BaseXml.AppendNewNode(headers, "header");
                el.SetAttribute("name", header);
                el.SetAttribute("value", responseHeaders[header]);
            }
        }

        /// <summary>
        /// The event data is ignored, and the injected services are passed to the static
        /// implementation.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom, this._applyItem, this._getItem, this._serverConnection, this._guid, this._metadata, this._logger);
        }
    }
}
