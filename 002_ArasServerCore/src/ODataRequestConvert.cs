/*
 * Converts between Innovator AML and OData JSON, choosing the direction from the request item's
 * "action" property. "toJSON" turns AML result data into an OData response; for POST that data is
 * first re-read through a get. "toAML" builds AML from an OData request body, and "toJSONRequest"
 * turns an item into OData request data. "toJSONResponse" builds a JSON response from a baseline
 * result, running an extra get when needed, and hands POST $batch requests to ToBatchResponse. The
 * JSON paths write status code, body and headers into an Item inside a SOAP envelope in outDom,
 * and an unknown action throws NotImplementedException.
 */
#pragma warning disable IDE0060
#nullable enable
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.OData;
using Aras.Server.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Aras.Server.Core
{
    internal class ODataRequestConvert : IInternalMethod
    {
        #region Fields

        private readonly IApplyItem _applyItem;
        private readonly IGetItem _getItem;
        private readonly IGuidModule _guid;
        private readonly IErrorLookup _errorLookup;
        private readonly IODataMetadata _metadata;
        /// <summary>
        /// Passed to ODataRequestController.ProcessException when a conversion error is turned into
        /// an error response.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        #endregion

        public ODataRequestConvert(
            IApplyItem applyItem,
            IGetItem getItem,
            IGuidModule guid,
            IErrorLookup errorLookup,
            IODataMetadata metadata,
            ILogger<ODataRequestConvert> logger)
        {
            _applyItem = applyItem;
            _getItem = getItem;
            _guid = guid;
            _errorLookup = errorLookup;
            _metadata = metadata;
            _logger = logger;
        }

        #region Private Methods

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            // The input is reloaded into a fresh document with PreserveWhitespace off, so
            // whitespace-only text nodes from the caller are dropped before nodes are selected and
            // imported.
            XmlDocument inputDom = BaseXml.CreateNewXMLDocument();
            inputDom.PreserveWhitespace = false;
            Aras.Net.XmlHelper.LoadXml(inputDom, inDom.OuterXml);

            var requestItem = Soap.GetNotNullRequestItem(inputDom, _errorLookup);
            string action = XmlItem.GetItemProperty(requestItem, "action");
            string method = XmlItem.GetItemProperty(requestItem, "method");
            string url = XmlItem.GetItemProperty(requestItem, "url");
            string serviceRootUrl = XmlItem.GetItemProperty(requestItem, "service_root");
            string headers = XmlItem.GetItemProperty(requestItem, "headers");
            string query = XmlItem.GetItemProperty(requestItem, "query");
            IODataRules rules;
            // A single executor over the apply and get modules serves every branch that has to run
            // AML.
            IInnovatorRequestsExecutor requestsExecutor = new InnovatorRequestsExecutorForInternalMethods(_applyItem, _getItem);
            if (string.Equals(action, "toJSON", StringComparison.OrdinalIgnoreCase))
            {
                var xmlRequestBodyNode = requestItem.SelectSingleNode("request_body");
                // In this branch, headers and query are CRLF-separated "name:value" text.
                // toJSONResponse instead reads headers as JSON and takes the query from the URL.
                NameValueCollection parsedQuery = StringToCollection(query);
                rules = new ODataRules(new Uri(url), new Uri(serviceRootUrl), method, StringToCollection(headers), parsedQuery, _metadata);

                XmlDocument dataDom;
                // For POST, request_body holds the AML of an add; it is turned into a get and
                // executed so the JSON reflects the stored item. rules is passed by ref, so the
                // transform may replace it before the builder uses it.
                if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    XmlDocument requestData = BaseXml.CreateNewXMLDocument();
                    XmlDocument innerOut = BaseXml.CreateNewXMLDocument();
                    requestData.PreserveWhitespace = false;
                    XmlNode currentItem = requestData.ImportNode(xmlRequestBodyNode.SelectSingleNode("Item"), true);
                    requestData.AppendChild(currentItem);
                    ODataRequestController.TransformAmlFromAddToGet(requestData, null, ref rules, _metadata, requestsExecutor);
                    _getItem.GetItem(requestData, innerOut);

                    dataDom = innerOut;
                }
                else
                {
                    // For other methods, the inner XML of request_body is used directly as the
                    // result data.
                    dataDom = BaseXml.CreateNewXMLDocument(xmlRequestBodyNode.InnerXml);
                }

                var builder = new JSONBuilder(rules, _metadata);
                IODataResponse payload;

                try
                {
                    payload = builder.Parse(dataDom);
                }
                catch (Exception ex)
                {
                    // Any parse failure becomes an OData error response instead of propagating out
                    // of the method.
                    payload = ODataRequestController.ProcessException(ex, _logger);
                }

                string requestHeaders = string.Empty;

                foreach (string keyRequestHeader in payload.Headers)
                {
                    // Each header becomes one "Name:Value\r\n" line, e.g.
                    // "Content-Type:application/json\r\n", which is the same shape
                    // StringToCollection parses.
                    requestHeaders += string.Format("{0}{1}{2}{3}", keyRequestHeader, ':', payload.Headers[keyRequestHeader], "\r\n");
                }

                XmlElement env = Soap.MakeBordersImplementation(outDom);

                XmlNode item = outDom.CreateElement("Item");
                env.AppendChild(item);

                XmlNode node = outDom.CreateElement("headers");
                item.AppendChild(node);
                node.InnerText = requestHeaders;

                node = outDom.CreateElement("body");
                item.AppendChild(node);
                node.InnerText = payload.ResponseContent;

                node = outDom.CreateElement("status_code");
                item.AppendChild(node);
                // Invariant culture keeps the status code as plain digits, e.g. "200".
                node.InnerText = payload.StatusCode.ToString(CultureInfo.InvariantCulture);
            }

            else if (string.Equals(action, "toAML", StringComparison.OrdinalIgnoreCase))
            {
                rules = new ODataRules(new Uri(url), new Uri (serviceRootUrl), method, StringToCollection(headers), StringToCollection(query), _metadata);

                // Here request_body is read as a property value, i.e. OData text, not as XML child
                // nodes.
                var requestBody = XmlItem.GetItemProperty(requestItem, "request_body");
                var builder = new AMLBuilder(rules, _metadata, _guid);
                XmlDocument aml = builder.Parse(requestBody);

                XmlElement env = Soap.MakeBordersImplementation(outDom);
                XmlNode importedNode = outDom.ImportNode(aml.DocumentElement, true);

                env.AppendChild(importedNode);
            }

            else if (string.Equals(action, "toJSONRequest", StringComparison.OrdinalIgnoreCase))
            {
                // No ODataRules are built in this branch; the request_body element itself is
                // passed to the transformer.
                var odataItem = AmlTransformer.ItemToRequestData(requestItem.SelectSingleNode("request_body") as XmlElement, _metadata, requestsExecutor, _guid);
                XmlElement env = Soap.MakeBordersImplementation(outDom);
                XmlNode importedNode = outDom.ImportNode(odataItem, true);

                env.AppendChild(importedNode);
            }

            else if (string.Equals(action, "toJSONResponse", StringComparison.OrdinalIgnoreCase))
            {
                ToJSONResponse(requestItem, headers, url, serviceRootUrl, method, _metadata, requestsExecutor, outDom, _logger);
            }

            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds the JSON response for a single request or a $batch. Preconditions: headers is a
        /// JSON object, and the query element holds Query/AML or Query/Item plus a Baseline
        /// element. "request_body" is used only on the batch path, as the batch body.
        /// </summary>
        internal static void ToJSONResponse(
            XmlElement requestItem,
            string headers,
            string url,
            string serviceRootUrl,
            string method,
            IODataMetadata metadata,
            IInnovatorRequestsExecutor requestsExecutor,
            XmlDocument outDom,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            string responseBody = XmlItem.GetItemProperty(requestItem, "request_body");

            var queryNode = requestItem.SelectSingleNode("query") as XmlElement;
            // The AML wrapper is preferred; a bare Item is the fallback.
            var amlOrItemNode = queryNode.SelectSingleNode("./Query/AML") as XmlElement;
            if (amlOrItemNode == null)
                amlOrItemNode = queryNode.SelectSingleNode("./Query/Item") as XmlElement;

            var baseLineContent = queryNode.SelectSingleNode(".//Baseline") as XmlElement;

            XmlDocument responseData;
            NameValueCollection headersCollection = HeadersFromJSON(headers);
            Uri requestUri = new Uri(url);
            // The query string is taken from the URL, not from a query property.
            NameValueCollection requestQuery = System.Web.HttpUtility.ParseQueryString(requestUri.Query);
            IODataRules rules = new ODataRules(requestUri, new Uri(serviceRootUrl), method, headersCollection, requestQuery, metadata);

            // A POST whose URL ends in "$batch" (case-sensitive match) is handled entirely by
            // ToBatchResponse.
            if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) && url.EndsWith("$batch", StringComparison.Ordinal))
            {
                ToBatchResponse(responseBody, serviceRootUrl, amlOrItemNode, headersCollection, baseLineContent, metadata, requestsExecutor, outDom, logger);
                return;
            }

            if (amlOrItemNode.Name.Equals("AML", StringComparison.OrdinalIgnoreCase))
            {
                // SelectSingleNode returns the first Item, so only the first item inside an AML
                // wrapper is used.
                amlOrItemNode = amlOrItemNode.SelectSingleNode("./Item") as XmlElement;
            }

            XmlDocument baselineDocument = BaseXml.CreateNewXMLDocument(baseLineContent.InnerXml);
            XmlDocument itemToApplyOrGet = BaseXml.CreateNewXMLDocument();

            XmlElement importedContent = itemToApplyOrGet.ImportNode(amlOrItemNode, true) as XmlElement;
            itemToApplyOrGet.AppendChild(importedContent);

            // When NeedDoAdditionalGetRequest reports that the baseline is not enough, the item is
            // turned into a get and executed; otherwise the baseline is the data.
            if (ODataRequestController.NeedDoAdditionalGetRequest(rules, itemToApplyOrGet, baselineDocument))
            {
                ODataRequestController.TransformAmlFromAddToGet(itemToApplyOrGet, null, ref rules, metadata, requestsExecutor);
                responseData = requestsExecutor.ApplyAML(itemToApplyOrGet, HttpRequestMethod.Get);
            }
            else
            {
                responseData = baselineDocument;
            }

            IODataResponse odataResponse;
            // The Envelope and Body are matched either in the SOAP 1.1 namespace or with no
            // namespace.
            var body = (XmlElement)responseData.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
                "/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]");

            // The Body's content is cloned, then written back into the body that Soap.MakeBody
            // returns. When no Body is found, this step is skipped.
            body = (XmlElement)body?.Clone();
            if (body != null)
            {
                Aras.Net.XmlHelper.SetInnerXml(Soap.MakeBody(responseData), body.InnerXml);
            }

            // A SOAP fault with a non-zero code becomes an OData error response, and JSON parsing
            // is skipped.
            if (Soap.HasNonZeroFault(responseData))
            {
                odataResponse = ODataRequestController.ProcessSoapFault(responseData);
            }
            else
            {
                var builder = new JSONBuilder(rules, metadata);

                try
                {
                    odataResponse = builder.Parse(responseData);
                }
                catch (Exception ex) when (!Aras.Server.Core.Exceptions.SnapshotExceptions.SnapshotExceptionExtensions.IsSnapshotIsolationLevelProblem(ex))
                {
                    odataResponse = ODataRequestController.ProcessException(ex, logger);
                }
            }

            string requestHeaders = HeadersToJSON(odataResponse.GetResponseHeaders());

            // An Item already under the envelope is reused rather than duplicated.
            XmlElement item = BaseXml.AppendNewElementIfNotExist(Soap.MakeBordersImplementation(outDom), "Item");

            XmlItem.SetItemProperty(item, "status_code", odataResponse.StatusCode.ToString(CultureInfo.InvariantCulture));
            XmlItem.SetItemProperty(item, "body", odataResponse.ResponseContent);
            XmlItem.SetItemProperty(item, "headers", requestHeaders);
        }

        /// <summary>
        /// Expects a flat JSON object of strings, e.g. {"Content-Type":"multipart/mixed;
        /// boundary=b"} gives one entry.
        /// </summary>
        private static NameValueCollection HeadersFromJSON(string headersJson)
        {
            NameValueCollection result = new NameValueCollection();
            var deserializedHeaders = JsonConvert.DeserializeObject<System.Collections.Generic.IDictionary<string, string>>(headersJson);
            foreach (var (key, value) in deserializedHeaders)
            {
                result.Add(key, value);
            }

            return result;
        }

        private static string HeadersToJSON(NameValueCollection headers)
        {
            // A key with several values is read through the NameValueCollection indexer, which
            // joins them with commas, e.g. "a" and "b" become "a,b".
            return JsonConvert.SerializeObject(headers.AllKeys.ToDictionary(x => x, x => headers[x]));
        }

        /// <summary>
        /// Fills only the first part of the parsed batch. Its changesets are matched in order with
        /// the Item children of amlOrItemNode and with the Result/Item entries of the baseline. All
        /// parts are then combined into one response written to outDom.
        /// </summary>
        internal static void ToBatchResponse(
            string requestBody,
            string serviceRootUrl,
            XmlElement amlOrItemNode,
            NameValueCollection headersCollection,
            XmlElement baseLineContent,
            IODataMetadata metadata,
            IInnovatorRequestsExecutor requestsExecutor,
            XmlDocument outDom,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            // URLs in the batch body are adjusted against the service root before parsing; the
            // Content-Type header supplies the multipart boundary.
            requestBody = ODataRequestController.FixUrlsInBatchRequest(requestBody, new Uri(serviceRootUrl));

            IBatchRequest batchRequest = BatchRequest.Parse(requestBody, headersCollection["Content-Type"]);
            IBatchRequestPart additionalRequestPart = batchRequest.RequestParts.ElementAt(0);

            IODataResponse responseToGet;
            // The baseline result is the first child of the Baseline element.
            XmlDocument baselineDocument = BaseXml.CreateNewXMLDocument(baseLineContent.FirstChild.OuterXml);

            // If the baseline is a fault, the whole first part is marked as an error with the
            // fault's headers, content and status, and no changeset is processed.
            if (Soap.HasNonZeroFault(baselineDocument))
            {
                responseToGet = ODataRequestController.ProcessSoapFault(baselineDocument);

                // Make sure the correct error gets returned
                additionalRequestPart.ResponseData.ContainsError = true;
                additionalRequestPart.ResponseData.Headers = responseToGet.GetResponseHeaders();
                additionalRequestPart.ResponseData.ResponseContent = responseToGet.ResponseContent;
                additionalRequestPart.ResponseData.StatusCode = responseToGet.StatusCode;
            }
            else
            {
                // requestIndex advances on every changeset and selects the AML Item at the same
                // position. responseIndex advances only for non-simple methods, which have
                // baseline results. For changesets [POST, simple, PATCH], PATCH uses AML Item[3]
                // and Result/Item[2].
                int requestIndex = 0;
                int responseIndex = 0;
                // toApply and toJson are shared across all iterations of the loop.
                XmlDocument toApply = BaseXml.CreateNewXMLDocument();
                toApply.PreserveWhitespace = false;

                XmlDocument toJson = BaseXml.CreateNewXMLDocument();

                foreach (IBatchRequestPart subRequest in additionalRequestPart.Changesets)
                {
                    var subRequestQuery = System.Web.HttpUtility.ParseQueryString(subRequest.RequestData.RequestUri.Query);
                    IODataRules rule = new ODataRules(subRequest.RequestData.RequestUri, new Uri(serviceRootUrl), subRequest.RequestData.Method, subRequest.RequestData.Headers, subRequestQuery, metadata);
                    var amlForCurrentReq = amlOrItemNode.SelectSingleNode($"./Item[{requestIndex + 1}]") as XmlElement;
                    // A method that ODataRules reports as None applies no AML; toJson is only
                    // given envelope borders before parsing.
                    bool hasSimpleMethod = rule.RequestHttpMethod == HttpRequestMethod.None;

                    if (hasSimpleMethod)
                    {
                        Soap.MakeBordersImplementation(toJson);
                    }
                    else
                    {
                        Soap.MakeBordersImplementation(toApply).AppendChild(toApply.ImportNode(amlForCurrentReq, true));

                        if (ODataRequestController.NeedDoAdditionalGetRequest(rule, toApply, baselineDocument))
                        {
                            ODataRequestController.TransformAmlFromAddToGet(toApply, null, ref rule, metadata, requestsExecutor);
                            // toJson is replaced by the result of the executed get.
                            toJson = requestsExecutor.ApplyAML(toApply, HttpRequestMethod.Get);
                        }
                        else
                        {
                            // The baseline's matching Result item is used as the data when no
                            // extra get is needed.
                            Soap.MakeBordersImplementation(toJson).AppendChild(toJson.ImportNode(
                                baseLineContent.SelectSingleNode($".//Result/Item[{responseIndex + 1}]"), true));
                        }
                    }

                    var builder = new JSONBuilder(rule, metadata);

                    try
                    {
                        responseToGet = builder.Parse(toJson);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure becomes the error response for this changeset only, and
                        // the loop continues with the next one.
                        responseToGet = ODataRequestController.ProcessException(ex, logger);
                    }

                    subRequest.ResponseData.Headers = responseToGet.GetResponseHeaders();
                    subRequest.ResponseData.ResponseContent = responseToGet.ResponseContent;
                    subRequest.ResponseData.StatusCode = responseToGet.StatusCode;

                    requestIndex++;
                    if (!hasSimpleMethod)
                    {
                        responseIndex++;
                    }
                }
            }

            // Combines every part's ResponseData into the single batch response.
            responseToGet = batchRequest.GetODataResponse(false);

            XmlElement item = BaseXml.AppendNewElementIfNotExist(Soap.MakeBordersImplementation(outDom), "Item");

            string responseHeaders = HeadersToJSON(responseToGet.GetResponseHeaders());

            XmlItem.SetItemProperty(item, "status_code", responseToGet.StatusCode.ToString(CultureInfo.InvariantCulture));
            XmlItem.SetItemProperty(item, "body", responseToGet.ResponseContent);
            XmlItem.SetItemProperty(item, "headers", responseHeaders);
        }

        /// <summary>
        /// Splits the text on CRLF, then each line at its first colon only. Lines without a colon
        /// are skipped, and null or blank input gives an empty collection. Example: "Accept:
        /// json\r\nbad\r\nX:a:b" gives Accept=" json" (leading space kept) and X="a:b".
        /// </summary>
        private static NameValueCollection StringToCollection(string data)
        {
            var nameValueCollection = new NameValueCollection();
            if (!string.IsNullOrWhiteSpace(data))
            {
                foreach (var item in data.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    var curItem = item.Split(new char[] { ':' }, 2, StringSplitOptions.None);
                    if (curItem.Length == 2)
                    {
                        nameValueCollection.Add(curItem[0], curItem[1]);
                    }
                }
            }

            return nameValueCollection;
        }
        #endregion

        #region IInternalMethod

        /// <summary>
        /// Explicit interface entry point; eventData is not used.
        /// </summary>
        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }
        #endregion
    }
}
