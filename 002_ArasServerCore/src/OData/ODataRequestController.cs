/*
 * Turns OData HTTP requests into AML, runs them through the request executor and turns the
 * resulting XML into JSON, text or redirect responses. ProcessODataRequest is the entry point: it
 * validates the rules, sends $batch to ProcessBatchRequest, builds AML, fills in missing ids of
 * referenced items, executes the AML, and for writes with nested actions re-reads the stored
 * result with a $expand derived from the AML shape. A batch has its URLs rewritten and is parsed,
 * and each plain part goes back through ProcessODataRequest; a changeset is packed into one Method
 * item so all of its requests run in a single call. Exceptions and SOAP faults are mapped to HTTP
 * status codes with JSON error bodies. The static dictionary is the only state shared between
 * requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Exceptions.SnapshotExceptions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// This class implements implementation of oData logic
    /// </summary>
    internal class ODataRequestController : IODataRequestController
    {
        /// <summary>
        /// Shared by all requests and keyed by "rb_GetTreeGridData" plus a new id per request.
        /// After ApplyAML, this class removes the entry for its key. Any value found there is
        /// returned as a 200 JSON body instead of one built from the response document.
        /// </summary>
        internal static ConcurrentDictionary<string, string> GetTreeGridDataConcurrentDictionary = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Each part is handled in order, and a part that fails stops the loop unless the client
        /// asked for ContinueOnError. Only AggregateException is caught here and mapped through its
        /// inner exception; every other exception reaches the caller.
        /// </summary>
        internal static IODataResponse ProcessBatchRequest(
            string requestBody,  IODataRules parentODataRules, IODataMetadata metadata, IServerConnection serverConnection, 
            IInnovatorRequestsExecutor requestExecutor, IGuidModule guidModule, Microsoft.Extensions.Logging.ILogger logger)
        {
            try
            {
                // Rewrite first, so that every part already has a path-only request line and a
                // Host header before BatchRequest.Parse reads it.
                requestBody = FixUrlsInBatchRequest(requestBody, parentODataRules.ServiceRootUrl);
                var batchRequest = BatchRequest.Parse(requestBody, parentODataRules.RequestHeaders["Content-Type"]);
                foreach (var part in batchRequest.RequestParts)
                {
                    if (!ProcessBatchRequestPart(part, parentODataRules, metadata, serverConnection, requestExecutor, guidModule, logger) 
                        && !parentODataRules.Preferences.ContinueOnError)
                    {
                        break;
                    }
                }
                return batchRequest.GetODataResponse(parentODataRules.Preferences.ContinueOnError);
            }
            catch (AggregateException aggEx)
            {
                return ProcessException(aggEx.InnerException, logger);
            }
        }

        /// <summary>
        /// Returns true on success. On a caught exception it writes an error response into the part
        /// and returns false, which lets ProcessBatchRequest decide whether to continue. A plain
        /// part gets its own ODataRules, built from its URL and the parent's service root, and goes
        /// through the full ProcessODataRequest path. A changeset is sent as one AML call and its
        /// results are matched back by content_id. Exceptions that IsSnapshotIsolationLevelProblem
        /// reports are not caught and so escape the whole batch.
        /// </summary>
        internal static bool ProcessBatchRequestPart(IBatchRequestPart part, IODataRules parentODataRules, IODataMetadata metadata, IServerConnection serverConnection, 
            IInnovatorRequestsExecutor requestExecutor, IGuidModule guidModule, Microsoft.Extensions.Logging.ILogger logger)
        {
            IODataResponse response;
            try
            {
                if (!part.ContainsChangesets)
                {
                    // ParseQuery yields StringValues, and their implicit string conversion joins
                    // repeated keys with commas, so "?a=1&a=2" becomes a=1,2 in the collection.
                    var queryString = QueryHelpers.ParseQuery(part.RequestData.RequestUri.Query)
                        .Aggregate(new NameValueCollection(), (seed, current) => { seed.Add(current.Key, current.Value); return seed; });
                    var odataRules = new ODataRules(part.RequestData.RequestUri, parentODataRules.ServiceRootUrl, part.RequestData.Method, part.RequestData.Headers, queryString, metadata);
                    response = ProcessODataRequest(part.RequestData.RequestBody, metadata, odataRules, serverConnection, requestExecutor, guidModule, logger);
                    part.ResponseData.StatusCode = response.StatusCode;
                    part.ResponseData.ResponseContent = response.ResponseContent;
                    part.ResponseData.Headers = response.GetResponseHeaders();
                }
                else
                {
                    RequestValidator.ValidateBatchWithChangeset(part);
                    // Each changeset request becomes a changeset_part carrying its method, URL,
                    // body, service root, content_id and headers, so that the server-side method
                    // can replay it.
                    var changesetDocument = BaseXml.CreateNewXMLDocument("<Item type=\"Method\" action=\"ODataBatchChangesetExecute\"><changeset></changeset></Item>");

                    var changesetNode = changesetDocument.SelectSingleNode("./Item/changeset");
                    foreach (var changesetRequestPart in part.Changesets)
                    {
                        var changesetPartNode = changesetDocument.CreateElement("changeset_part");
                        changesetNode.AppendChild(changesetPartNode);

                        XmlItem.SetItemProperty(changesetPartNode, "request_method", changesetRequestPart.RequestData.Method);
                        XmlItem.SetItemProperty(changesetPartNode, "request_url", changesetRequestPart.RequestData.RequestUri.ToString());
                        XmlItem.SetItemProperty(changesetPartNode, "request_body", changesetRequestPart.RequestData.RequestBody);
                        XmlItem.SetItemProperty(changesetPartNode, "service_root", parentODataRules.ServiceRootUrl.ToString());
                        XmlItem.SetItemProperty(changesetPartNode, "content_id", changesetRequestPart.ContentId);
                        var headersNode = BaseXml.AppendNewElementIfNotExist(changesetPartNode, "headers");
                        changesetPartNode.AppendChild(headersNode);
                        foreach (string headerKey in changesetRequestPart.RequestData.Headers.Keys)
                        {
                            var headerNode = changesetDocument.CreateElement("header");
                            headerNode.SetAttribute("name", headerKey);
                            headerNode.SetAttribute("value", changesetRequestPart.RequestData.Headers[headerKey]);
                            headersNode.AppendChild(headerNode);
                        }
                    }
                    
                    // The whole changeset is one POST of one AML document; the requests inside it
                    // are not executed separately here.
                    var responseDocument = requestExecutor.ApplyAML(changesetDocument, HttpRequestMethod.Post);
                    // Any fault fails the changeset as a unit: the part gets a single error
                    // response, and no per-request results are filled in.
                    if (Soap.HasAnyFault(responseDocument))
                    {
                        response = ProcessSoapFault(responseDocument);
                        part.ResponseData.StatusCode = response.StatusCode;
                        part.ResponseData.ResponseContent = response.ResponseContent;
                        part.ResponseData.Headers = response.GetResponseHeaders();
                        part.ResponseData.ContainsError = true;
                    }
                    else
                    {
                        var resultNode = Soap.GetResultNodeFromResponse(responseDocument);
                        foreach (var changesetResult in part.Changesets)
                        {
                            // Results are found by content_id rather than by position. For
                            // content_id 3 the XPath is changeset_part_result[content_id='3'].
                            var changesetResultItem = resultNode.SelectSingleNode(
                                string.Format(CultureInfo.InvariantCulture, "changeset_part_result[content_id='{0}']", changesetResult.ContentId));
                            changesetResult.ResponseData.StatusCode = int.Parse(XmlItem.GetItemProperty(changesetResultItem, "status_code"), CultureInfo.InvariantCulture);
                            changesetResult.ResponseData.ResponseContent = XmlItem.GetItemProperty(changesetResultItem, "response_content");
                            changesetResult.ResponseData.Headers = new NameValueCollection();
                            foreach (XmlElement header in changesetResultItem.SelectNodes("./headers/header"))
                            {
                                changesetResult.ResponseData.Headers.Add(header.GetAttribute("name"), header.GetAttribute("value"));
                            }

                        }
                    }
                }
                return true;
            }
            catch (Exception ex) when (!ex.IsSnapshotIsolationLevelProblem())
            {
                response = ProcessException(ex, logger);
                part.ResponseData.StatusCode = response.StatusCode;
                part.ResponseData.ResponseContent = response.ResponseContent;
                part.ResponseData.Headers = response.GetResponseHeaders();
                part.ResponseData.ContainsError = true;
                return false;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: validation, special segments, content type, AML build, grid
        /// tagging, the upsert existence check, id fixing, execution, fault or redirect handling,
        /// an optional re-read, and JSON building. Thrown exceptions are not caught here. They
        /// become status codes only when a batch part's catch or the caller passes them to
        /// ProcessException.
        /// </summary>
        internal static IODataResponse ProcessODataRequest(
            string requestBody,  IODataMetadata metadata, IODataRules oDataRules, IServerConnection serverConnection,
            IInnovatorRequestsExecutor requestExecutor, IGuidModule guidModule, Microsoft.Extensions.Logging.ILogger logger)
        {
            RequestValidator.ValidateCanonicalUrl(oDataRules);
            RequestValidator.ValidatePreferReturnValue(oDataRules);
            RequestValidator.ValidateCompatibilityOfUrlAndRequestMethod(oDataRules);
            RequestValidator.PreValidateQueryString(oDataRules.QueryOptions.RawQueryOptionsCollection, oDataRules.RequestUrl);
            RequestValidator.ValidateODataMaxVersion(oDataRules);
            RequestValidator.ValidateSelectStatement(oDataRules, metadata);

            // No resource segments means the service document was requested;
            // NotImplementedException maps to 501 in ProcessException. The checks below also
            // guarantee at least one segment for the later Last() calls.
            if (oDataRules.ResourceSegments.Count == 0)
            {
                throw new NotImplementedException("Service document not implemented");
            }

            if (oDataRules.ResourceSegments.Count == 1 && oDataRules.ResourceSegments.ElementAt(0).SegmentName.Equals("$metadata", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotImplementedException("Metadata not implemented");
            }

            // A $batch URL recurses into batch processing, and each of its parts re-enters this
            // method with its own rules.
            if (oDataRules.ResourceSegments.Count == 1 && oDataRules.ResourceSegments.ElementAt(0).SegmentName.Equals("$batch", StringComparison.OrdinalIgnoreCase))
            {
                return ProcessBatchRequest(requestBody, oDataRules, metadata, serverConnection, requestExecutor, guidModule, logger);
            }

            // Every non-batch request must carry JSON, and this is checked before the body is
            // parsed into AML.
            oDataRules.ValidateContentType(ContentType.JSON);
            var amlDocument = GetAmlRequestDocument(oDataRules, requestBody, metadata, guidModule);

            // Add unique to rb_GetTreeGridData request options element
            var gridDataRequestOption = amlDocument.SelectSingleNode("Item[@action='rb_GetTreeGridData']");
            // The key is made unique for each call so that concurrent grid requests never share a
            // dictionary entry. It is generated even when no grid item is present.
            var gridDataUniqueRequestId = "rb_GetTreeGridData" + guidModule.NewId();
            if (gridDataRequestOption != null)
            {
                var uniqueGridDataRequestIdAttr = amlDocument.CreateAttribute("odata_unique_request_key");
                uniqueGridDataRequestIdAttr.Value = gridDataUniqueRequestId;
                gridDataRequestOption.Attributes.Append(uniqueGridDataRequestIdAttr);
            }

            // apiDocument is a deep copy. FixIdsOfRelatedItems and execution change only the copy,
            // while amlDocument keeps the parsed shape that NeedDoAdditionalGetRequest and
            // TransformAmlFromAddToGet rely on.
            XmlDocument apiDocument = BaseXml.CreateNewXMLDocument();
            apiDocument.AppendChild(apiDocument.ImportNode(amlDocument.DocumentElement, true));

            // For an upsert, the existence of the item named by the last segment is checked before
            // the write changes it. JSONBuilder.Parse later gets the negation, so it receives
            // false when the item already existed.
            bool faultIfUpdateNonExistingItem = false;
            if (oDataRules.UpsertRequestType == UpsertType.InsertOrUpdate)
            {
                faultIfUpdateNonExistingItem = requestExecutor.IsItemExists(oDataRules.ResourceSegments.Last().SegmentName, oDataRules.ResourceSegments.Last().KeyValue);
            }

            FixIdsOfRelatedItems(apiDocument, oDataRules, requestExecutor);

            // Stays null unless a grid request leaves data in the shared dictionary under this
            // call's key.
            string tempPageData = null;

            XmlDocument responseDocument;
            // The removal sits in finally so that the shared dictionary loses this request's entry
            // even when ApplyAML throws.
            try
            {
                responseDocument = requestExecutor.ApplyAML(apiDocument, oDataRules.RequestHttpMethod);
            }
            finally
            {

                if (gridDataRequestOption != null)
                {
                    GetTreeGridDataConcurrentDictionary.TryRemove(gridDataUniqueRequestId, out tempPageData);
                }
            }

            IODataResponse response;
            // Only what Soap.HasNonZeroFault reports becomes an error here; other responses go on
            // to redirect and JSON handling.
            if (Soap.HasNonZeroFault(responseDocument))
            {
                response = ProcessSoapFault(responseDocument);
            }
            else
            {
                // A file redirect is returned at once, so MetadataLevel and Charset below are not
                // applied to it.
                response = RedirectToVaultIfNeeded(oDataRules, responseDocument, serverConnection);
                if (response != null)
                {
                    return response;
                }

                // After a write with nested actions, the original AML is turned into a GET and run
                // again. The response then shows the stored items rather than the raw write
                // result.
                if (NeedDoAdditionalGetRequest(oDataRules, amlDocument, responseDocument))
                {
                    // oDataRules is passed by ref and replaced with rules that carry a derived
                    // $expand, so the JSONBuilder below uses the new rules.
                    TransformAmlFromAddToGet(amlDocument, responseDocument, ref oDataRules, metadata, requestExecutor);
                    responseDocument = requestExecutor.ApplyAML(amlDocument, HttpRequestMethod.Get);
                }

                if (Soap.HasNonZeroFault(responseDocument))
                {
                    response = ProcessSoapFault(responseDocument);
                }
                else if (tempPageData != null)
                {
                    // Grid data left by the server is returned verbatim, and the response document
                    // is not converted.
                    response = new JSONResponse(tempPageData, 200);
                }
                else
                {
                    var jsonBuilder = new JSONBuilder(oDataRules, metadata);
                    response = jsonBuilder.Parse(responseDocument, !faultIfUpdateNonExistingItem);
                }
            }

            // The exact-type check means subclasses of JSONResponse do not get MetadataLevel set.
            if (response.GetType() == typeof(JSONResponse))
            {
                ((JSONResponse)response).MetadataLevel = oDataRules.MetadataLevel;
            }
            response.Charset = oDataRules.Charset;
            return response;
        }

        /// <summary>
        /// Builds a path of element names from the document element down to this node, with no
        /// predicates, so the path matches the first node in the same position. For an Item inside
        /// owned_by_id inside the root Item, the result is "Item/owned_by_id/Item", which is then
        /// evaluated relative to the Result node.
        /// </summary>
        internal static string GetXPathForRelatedItemNode(XmlNode element)
        {
            var xPathBuilder = new StringBuilder(element.LocalName);
            for (var enclosingNode = element.ParentNode; enclosingNode.NodeType != XmlNodeType.Document; enclosingNode = enclosingNode.ParentNode)
            {
                xPathBuilder.Insert(0, "/");
                xPathBuilder.Insert(0, enclosingNode.Name);
            }

            return xPathBuilder.ToString();
        }

        /// <summary>
        /// Used on nested, non-GET, non-method URLs when the AML contains an Item that has no id,
        /// is not a relationship row and is not being added or created. A GET copy of the AML is
        /// executed, and ids found at the same element paths in the result are copied onto those
        /// Items. If that query faults, nothing is changed and the AML is sent as is.
        /// </summary>
        internal static void FixIdsOfRelatedItems(XmlDocument amlDocument, IODataRules oDataRules, IInnovatorRequestsExecutor requestExecutor)
        {
            if (oDataRules.ResourceSegments.Count > 1
                && oDataRules.ResourceSegments.Last().SegmentType != SegmentType.Method
                && oDataRules.RequestHttpMethod != HttpRequestMethod.Get
                && amlDocument.SelectSingleNode("//Item[not(@id) and name(..)!='Relationships' and @action!='add' and @action!='create']") != null)
            {
                // The work is done on a clone, so the executed document changes only through the
                // id attributes set at the end.
                var tempAmlDocument = amlDocument.CloneNode(true) as XmlDocument;

                // Items being added or created do not exist yet, so they are removed before the
                // lookup query.
                foreach (XmlNode relatedItemNode in tempAmlDocument.SelectNodes("//Item[@action='add' or @action='create']"))
                {
                    relatedItemNode.ParentNode.RemoveChild(relatedItemNode);
                }

                // @action!='get' is false for Items with no action attribute, so only Items with
                // an action other than get are selected. The last one in document order becomes
                // the main item.
                var childNodes = tempAmlDocument.SelectNodes("//Item[@action!='get']");
                var mainItemAml = (XmlElement)childNodes[childNodes.Count - 1];
                var typeAttributeValue = mainItemAml.GetAttribute("type");

                // RemoveAll drops all of the main item's attributes and children. Together with
                // the loop and the lines below, this leaves it with action get, select=id and its
                // original type when that was not empty.
                mainItemAml.RemoveAll();
                foreach (var element in childNodes)
                {
                    ((XmlElement)element).SetAttribute("action", "get");
                }
                mainItemAml.SetAttribute("select", "id");
                if (!string.IsNullOrEmpty(typeAttributeValue))
                {
                    mainItemAml.SetAttribute("type", typeAttributeValue);
                }

                tempAmlDocument = requestExecutor.ApplyAML(tempAmlDocument, HttpRequestMethod.Get);

                if (!Soap.HasAnyFault(tempAmlDocument))
                {
                    // Relationship rows are excluded, so ids are filled only on Items that sit in
                    // property or root positions.
                    var xPath = "//Item[not(@id) and name(..)!='Relationships']";
                    var relations = amlDocument.SelectNodes(xPath);
                    var resultNode = Soap.GetResultNodeFromResponse(tempAmlDocument);
                    foreach (XmlElement relatedItem in relations)
                    {
                        // The path is built from the request Item's position and looked up under
                        // Result. An Item whose path is missing in the result, or that has no id
                        // there, stays without an id.
                        var relatedItemNode = resultNode.SelectSingleNode(GetXPathForRelatedItemNode(relatedItem)) as XmlElement;
                        if (relatedItemNode != null && relatedItemNode.HasAttribute("id"))
                        {
                            relatedItem.SetAttribute("id", relatedItemNode.GetAttribute("id"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method should check all needed parameters to be sure that we should do additional GET method.
        /// The method checks, does method contain action attribute excepting 'get' and 'skip' and does the method is 'Post', 'Patch' or 'Put'
        /// </summary>
        internal static bool NeedDoAdditionalGetRequest(IODataRules oDataRules, XmlDocument requestDocument, XmlDocument responseDocument)
        {
            // True only when the response has no fault, the method is POST, PATCH or PUT, the URL
            // does not end in a method segment, and some Item nested inside another Item has an
            // action other than get or skip.
            if (!Soap.HasAnyFault(responseDocument))
            {
                if (oDataRules.RequestHttpMethod == HttpRequestMethod.Post
                    || oDataRules.RequestHttpMethod == HttpRequestMethod.Patch
                    || oDataRules.RequestHttpMethod == HttpRequestMethod.Put)
                {
                    if (requestDocument.SelectSingleNode("//Item/.//Item[@action and not(@action='get') and not(@action='skip')]") != null
                        && oDataRules.ResourceSegments.Last().SegmentType != SegmentType.Method)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for a write to a nested URL in which any ItemType segment is versionable. In that
        /// case stored ids can differ from the ones in the request, so relationship and property
        /// ids have to be looked up again.
        /// </summary>
        internal static bool NeedUpdateRelationshipsIDs(IODataRules oDataRules, IODataMetadata metadata)
        {
            return oDataRules.RequestHttpMethod != HttpRequestMethod.Get
                && oDataRules.RequestHttpMethod != HttpRequestMethod.None
                && oDataRules.ResourceSegments.Count > 1
                && oDataRules.ResourceSegments.Any(resourceSegment => resourceSegment.SegmentType == SegmentType.ItemType
                                                                      && metadata.IsItemTypeVersionable(resourceSegment.SegmentName));
        }

        /// <summary>
        /// Finds the id of the relationship row that matches this one under a new source item. Its
        /// sort_order comes from the request node, or else from the stored row with the old id.
        /// Then one row with the same type, that sort_order and newSourceId is looked up. For
        /// example, a row with sort_order 128 becomes a get on the same type where sort_order=128
        /// and source_id=newSourceId, selecting id. Failures throw ArgumentException, which
        /// ProcessException maps to 400.
        /// </summary>
        internal static string GetNewRelationshipId(XmlElement relationshipNode, IInnovatorRequestsExecutor requestsExecutor, string newSourceId)
        {
            var relationshipType = relationshipNode.GetAttribute("type");
            var relationshipId = relationshipNode.GetAttribute("id");
            var sortOrder = XmlItem.GetItemProperty(relationshipNode, "sort_order");
            var doc = BaseXml.CreateNewXMLDocument("<Item action='get' />");
            doc.DocumentElement.SetAttribute("type", relationshipType);
            doc.DocumentElement.SetAttribute("id", relationshipId);
            doc.DocumentElement.SetAttribute("related_expand", "0");
            doc.DocumentElement.SetAttribute("select", "sort_order");

            var responseDoc = requestsExecutor.ApplyAML(doc, HttpRequestMethod.Get);

            // When Soap.HasZeroFault is true for the lookup of the old row, the lookup stops with
            // an ArgumentException.
            if (Soap.HasZeroFault(responseDoc))
            {
                throw new ArgumentException("Can not get new version of relationship because it old version is unavailable");
            }

            var resultItem = (XmlElement)responseDoc.SelectSingleNode("//Result/Item");

            if (string.IsNullOrEmpty(sortOrder))
            {
                // Having no sort_order in both the request and the stored row leaves nothing to
                // match on, so a MissingCriteriaException naming sort_order is raised.
                if (!BaseXml.TryGetNotEmptyElementValue(resultItem, "sort_order", out sortOrder))
                {
                    //Throw MissingCriteriaException for (sort_order) property
                    throw new MissingCriteriaException("Missed required property", new FailedItemDetails(string.Empty, CriteriaType.Name, "sort_order"));
                }
            }

            doc = BaseXml.CreateNewXMLDocument("<Item action='get' select='id' />");
            doc.DocumentElement.SetAttribute("type", relationshipType);
            XmlItem.SetItemProperty(doc.DocumentElement, "sort_order", sortOrder);
            XmlItem.SetItemProperty(doc.DocumentElement, "source_id", newSourceId);

            responseDoc = requestsExecutor.ApplyAML(doc, HttpRequestMethod.Get);

            if (Soap.HasAnyFault(responseDoc))
            {
                throw new ArgumentException("New version of relationship was not found");
            }

            var responseItems = Soap.GetResultNodeFromResponse(responseDoc).SelectNodes("./Item");
            // The match must be unique; two rows with the same type, sort_order and source would
            // make the choice ambiguous.
            if (responseItems.Count > 1)
            {
                throw new ArgumentException("More than one relationship was found");
            }

            return ((XmlElement)responseItems[0]).GetAttribute("id");
        }

        /// <summary>
        /// Always returns 500. The error code is the SOAP faultcode text when present and not
        /// blank, otherwise "InternalError". The XPath accepts the SOAP 1.1 envelope namespace or
        /// no namespace.
        /// </summary>
        internal static IODataResponse ProcessSoapFault(XmlDocument responseDocument)
        {
            var errorMessage = Soap.GetHumanReadableFaultMessage(responseDocument);
            var faultStringNode = responseDocument.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/faultcode");
            return
                new JSONResponse(
                    JSONBuilder.FormatErrorMessage(
                        faultStringNode != null && !string.IsNullOrWhiteSpace(faultStringNode.InnerText) ? faultStringNode.InnerText : "InternalError"
                        , errorMessage, true), 500);
        }

        internal static XmlDocument GetAmlRequestDocument(IODataRules oDataRules, string requestBody, IODataMetadata metadata, IGuidModule guidModule)
        {
            var amlBuilder = new AMLBuilder(oDataRules, metadata, guidModule);
            return amlBuilder.Parse(requestBody);
        }

        /// <summary>
        /// Returns null unless a GET on a URL ending in $value (case-sensitive) yields a File
        /// element at ResultXPath. In that case it returns 303 See Other, with Location set to the
        /// file URL with a security token. The file id is taken from the element's id attribute.
        /// When that is empty, it comes from a nested File Item, and otherwise from the element's
        /// text.
        /// </summary>
        internal static IODataResponse RedirectToVaultIfNeeded(IODataRules oDataRules, XmlDocument responseDocument, IServerConnection connection)
        {
            IODataResponse result = null;
            if (!Soap.HasAnyFault(responseDocument)
                && oDataRules.RequestHttpMethod == HttpRequestMethod.Get
                && oDataRules.ResourceSegments.Last().SegmentName.Equals("$value", StringComparison.Ordinal))
            {
                var element = (XmlElement)responseDocument.SelectSingleNode(oDataRules.ResultXPath);
                if (element != null && element.GetAttribute("type").Equals("File", StringComparison.OrdinalIgnoreCase))
                {
                    var fileId = element.GetAttribute("id");
                    if (string.IsNullOrEmpty(fileId))
                    {
                        var itemNode = element["Item"];
                        if (itemNode != null && itemNode.GetAttribute("type").Equals("File", StringComparison.OrdinalIgnoreCase))
                        {
                            fileId = itemNode.GetAttribute("id");
                        }
                        else
                        {
                            fileId = element.InnerText;
                        }

                    }
                    var resourceUri = connection.getFileUrl(fileId, UrlType.SecurityToken);
                    result = new TextResponse(string.Empty, (int)HttpStatusCode.SeeOther);
                    result.Headers.Add("Location", resourceUri);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps exceptions by type, checked in order: ArgumentException and its subclasses give
        /// 400, ItemNotFoundException 404, FormatException 415 and NotImplementedException 501.
        /// InnovatorServerException gives 400 with its SOAP faultcode, or "400" when none is
        /// present. Anything else is logged and gives 500. Only that last branch writes to the log.
        /// </summary>
        internal static IODataResponse ProcessException(Exception ex, Microsoft.Extensions.Logging.ILogger logger)
        {
            IODataResponse response;
            if (ex is ArgumentException)
            {
                response = new JSONResponse(JSONBuilder.FormatErrorMessage("BadRequest", ex.Message, true), 400);
            }
            else if (ex is ItemNotFoundException)
            {
                response = new JSONResponse(JSONBuilder.FormatErrorMessage("NotFound", ex.Message, true), 404);
            }
            else if (ex is FormatException)
            {
                response = new JSONResponse(JSONBuilder.FormatErrorMessage("UnsupportedMediaType", ex.Message, true), 415);
            }
            else if (ex is NotImplementedException)
            {
                response = new JSONResponse(JSONBuilder.FormatErrorMessage("NotImplemented", ex.Message, true), 501);
            }
            else
            {
                var innovatorServerException = ex as InnovatorServerException;
                if (innovatorServerException != null)
                {
                    var faultDocument = innovatorServerException.ToSoapFault();
                    var errorMessage = Soap.GetHumanReadableFaultMessage(faultDocument);
                    var faultStringNode = faultDocument.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/faultcode");
                    response = new JSONResponse(JSONBuilder.FormatErrorMessage(faultStringNode != null ? faultStringNode.InnerText : "400", 
                        errorMessage, true), 400);
                }
                else
                {
                    logger.LogError(ex, ex.Message);
                    response = new JSONResponse(JSONBuilder.FormatErrorMessage("InternalError", ex.Message, true), 500);
                }
            }

            return response;
        }

        /// <summary>
        /// Rewrites the executed AML into a read of what was stored. Every Item becomes a get, and
        /// the first Item takes the id of the first Item in the response. Versionable paths get
        /// their property and relationship ids refreshed. The rules are rebuilt with a $expand that
        /// mirrors the nested AML, so the re-read returns the same nested structure.
        /// </summary>
        internal static void TransformAmlFromAddToGet(XmlDocument amlDocument,
                                                      XmlDocument responseDocument,
                                                      ref IODataRules odataRules,
                                                      IODataMetadata metadata,
                                                      IInnovatorRequestsExecutor requestsExecutor)
        {
            var clauses = amlDocument.SelectNodes("//Item");
            foreach (XmlElement clause in clauses)
            {
                clause.SetAttribute("action", "get");
            }

            var id = (XmlElement)responseDocument?.SelectSingleNode("//Item");
            if (id != null && clauses.Count > 0)
            {
                ((XmlElement)clauses[0]).SetAttribute("id", id.GetAttribute("id"));
            }

            var rootItem = amlDocument.SelectSingleNode("//Item") as XmlElement;

            if (NeedUpdateRelationshipsIDs(odataRules, metadata))
            {
                EnumeratePropertiesAndUpdateTheirRelationshipsIDs(rootItem, requestsExecutor, metadata);
            }

            // The raw query options are copied and any client $expand is overwritten. When the AML
            // has no nesting, $expand becomes an empty string.
            var queryOptions = new NameValueCollection(odataRules.QueryOptions.RawQueryOptionsCollection);
            // The result XPath is made to point into the request AML: "//Result/Item" becomes
            // "//Item".
            queryOptions["$expand"] = GetExpandStatementForItem(amlDocument.SelectSingleNode(odataRules.ResultXPath.Replace("//Result", "/")));
            odataRules = new ODataRules(odataRules.RequestUrl, odataRules.ServiceRootUrl, odataRules.RequestHttpMethod.ToString(), odataRules.RequestHeaders, queryOptions, metadata);
        }

        /// <summary>
        /// This method is used to update all relationships ids in relationships branch of aml.
        /// The first time this method is called, root element of new source item should be given.
        /// This method is called recursively until all nested relationships will have new ids.
        /// </summary>
        /// <param name="relationshipsNode">Relationships branch of aml.
        /// (Root.Relationships - is expected when this method is called for the first time)</param>
        /// <param name="requestsExecutor"></param>
        /// <param name="metadata"></param>
        /// <param name="newSourceId">The id of new version of relationship's source item</param>
        internal static void UpdateRelationshipsIds(XmlNode relationshipsNode, IInnovatorRequestsExecutor requestsExecutor, IODataMetadata metadata, string newSourceId)
        {
            // Gives each relationship row its new id from GetNewRelationshipId, using the parent's
            // new id as source. Then it descends into that row's own Relationships with the row's
            // new id, and refreshes the row's item properties. A null node ends the recursion.
            if (relationshipsNode != null)
            {
                foreach (XmlElement relationship in relationshipsNode.SelectNodes("./Item"))
                {
                    var newRelationshipId = GetNewRelationshipId(relationship, requestsExecutor, newSourceId);
                    relationship.SetAttribute("id", newRelationshipId);
                    UpdateRelationshipsIds(relationship.SelectSingleNode("./Relationships"), requestsExecutor, metadata, newRelationshipId);
                    EnumeratePropertiesAndUpdateTheirRelationshipsIDs(relationship, requestsExecutor, metadata);
                }
            }
        }

        /// <summary>
        /// For each item-typed property that metadata lists for this item's type and that holds a
        /// nested Item, the stored value of that property is read from the item with the id
        /// currently on the element. That value becomes the nested Item's id, and the nested Item
        /// is processed the same way. The item's Relationships are handled last, with the item's id
        /// as the new source.
        /// </summary>
        internal static void EnumeratePropertiesAndUpdateTheirRelationshipsIDs(XmlElement item, IInnovatorRequestsExecutor requestsExecutor, IODataMetadata metadata)
        {
            foreach (var propertyName in metadata.GetItemPropertiesNamesForItemType(item.GetAttribute("type")))
            {
                var propertyItem = item.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}/Item", propertyName)) as XmlElement;
                // A property without a nested Item needs no id change and is skipped.
                if (propertyItem == null)
                {
                    continue;
                }
                var originalItemId = item.GetAttribute("id");
                var doc = BaseXml.CreateNewXMLDocument(string.Format(CultureInfo.InvariantCulture, "<Item action='get' type='{0}' id='{1}' select='{2}' related_expand='0' />", item.GetAttribute("type"), originalItemId, propertyName));

                var responseDocument = requestsExecutor.ApplyAML(doc, HttpRequestMethod.Get);
                if (Soap.HasAnyFault(responseDocument))
                {
                    throw new ArgumentException("Can not get new version of related item");
                }

                // The property's stored value is the referenced item's id, so it replaces the
                // nested Item's id.
                var itemId = XmlItem.GetItemProperty(responseDocument.SelectSingleNode("//Result/Item") as XmlElement, propertyName);
                propertyItem.SetAttribute("id", itemId);
                EnumeratePropertiesAndUpdateTheirRelationshipsIDs(propertyItem, requestsExecutor, metadata);
            }

            UpdateRelationshipsIds(item.SelectSingleNode("Relationships"), requestsExecutor, metadata, item.GetAttribute("id"));
        }

        /// <summary>
        /// For example, "$expand=owned_by_id,Rel($expand=related_id)" becomes
        /// "owned_by_id,Rel($expand=related_id)". A non-blank result always begins with the
        /// 8-character "$expand=", so cutting by length removes only that prefix.
        /// </summary>
        internal static string GetExpandStatementForItem(XmlNode item)
        {
            var result = GetExpandStatementByItem(item);

            // strip off the $expand= prefix
            // note we cannot do a replace of $expand= here as this is all a in big string, so
            // that expand= could appear somewhere unintended later in the string
            if (!string.IsNullOrWhiteSpace(result))
            {
                var trimmed = result.Substring(8, result.Length - 8);
                return trimmed;
            }

            return result;
        }

        /// <summary>
        /// Builds a nested OData $expand from the element structure. Each child element that wraps
        /// an Item contributes its name, and a Relationships child contributes its row types.
        /// Nested parts keep their own "$expand=" inside parentheses, which is the OData nested
        /// form. For example, an Item with owned_by_id/Item and a Relationships row of type Rel
        /// holding related_id/Item gives "$expand=owned_by_id,Rel($expand=related_id)".
        /// </summary>
        private static string GetExpandStatementByItem(XmlNode item)
        {
            var childExpands = new List<string>();

            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == "Relationships")
                {
                    childExpands.Add(GetExpandStatementForRelationships(child));
                }
                else
                {
                    // Text nodes and properties without a nested Item return null here and add
                    // nothing.
                    var childNodePart = child.SelectSingleNode("Item");
                    if (childNodePart != null)
                    {
                        var childExpand = child.Name;
                        var part = GetExpandStatementByItem(childNodePart);
                        if (!string.IsNullOrEmpty(part))
                            childExpand += "(" + part + ")";

                        childExpands.Add(childExpand);
                    }
                }           
            }

            var result = string.Join(",", childExpands);

            // The prefix is added only when at least one child contributed, so an item with no
            // nesting yields an empty string.
            if (childExpands.Count > 0)
            {
                result = "$expand=" + result;
            }
            return result;
        }

        /// <summary>
        /// Produces one expand entry per relationship type, even when several rows share a type. Of
        /// the candidates for a type, the longest string is kept. For two Rel rows giving "Rel" and
        /// "Rel($expand=related_id)", the second is kept.
        /// </summary>
        internal static string GetExpandStatementForRelationships(XmlNode relationshipsNode)
        {
            var expandsByTypes = new Dictionary<string, string>();

            foreach (XmlElement relationship in relationshipsNode.ChildNodes)
            {
                var type = relationship.GetAttribute("type");
                var expand = type;
                var subExpand = GetExpandStatementByItem(relationship);
                if (!string.IsNullOrEmpty(subExpand))
                    expand += "(" + subExpand + ")";

                string oldExpand;
                expandsByTypes.TryGetValue(type, out oldExpand);
                if (oldExpand == null)
                {
                    oldExpand = string.Empty;
                }
                if (oldExpand.Length < expand.Length)
                {
                    oldExpand = expand;
                }
                expandsByTypes[type] = oldExpand;
            }

            var result = string.Join(",", expandsByTypes.Values);
            return result;
        }

        /// <summary>
        /// Splits on CRLF, drops empty lines and splits each line at its first colon only, so
        /// "Host: srv:8080" gives Host = "srv:8080". Lines without a colon are dropped. Repeated
        /// names accumulate in the NameValueCollection, which returns them comma-joined.
        /// </summary>
        internal static NameValueCollection HeadersStringToCollection(string data)
        {
            var headers = new NameValueCollection();
            if (!string.IsNullOrWhiteSpace(data))
            {
                foreach (var header in data.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    var splittedHeader = header.Split(':', 2);
                    if (splittedHeader.Length == 2)
                    {
                        headers.Add(splittedHeader[0].Trim(), splittedHeader[1].Trim());
                    }
                }
            }
            return headers;
        }

        /// <summary>
        /// Rewrites each HTTP/1.1 request line in the batch body so that it carries only a path and
        /// query. It also adds a Host header derived from the URL when the part has none. Parts
        /// that already have Host and use a relative URL are left unchanged.
        /// </summary>
        internal static string FixUrlsInBatchRequest(string content, Uri serviceRoot)
        {
            serviceRoot = new Uri(serviceRoot.ToString().TrimEnd('/') + "/");
            // A request line must follow a blank line, use one of the five methods and HTTP/1.1,
            // and have its headers run up to the next blank line. Singleline lets the lazy header
            // group cross line breaks.
            var regex = new Regex(@"(?:\r\n\r\n)(?<method>POST|GET|PATCH|DELETE|PUT)\s(?<url>.*?)\s(?<protocol>HTTP/1.1)(?<headers>.*?)\r\n\r\n", RegexOptions.Singleline);
            return regex.Replace(content, match=>
            {
                var builder = new StringBuilder();
                var headers = HeadersStringToCollection(match.Groups["headers"].Value);
                //If request do not contain host header then have to add it.
                if (!headers.AllKeys.Contains("host", StringComparer.OrdinalIgnoreCase))
                {
                    Uri uri;
                    // The leading slash is trimmed only for this check, so that a bare path is not
                    // taken as an absolute file URI. The fallback combines the untrimmed value, so
                    // "/x" resolves against the host root rather than the service root.
                    if (!Uri.TryCreate(match.Groups["url"].Value?.TrimStart('/'), UriKind.Absolute, out uri))
                    {
                        uri = new Uri(serviceRoot, match.Groups["url"].Value);
                    }

                    // Port 80 is omitted and any other port is kept. An https URL on the default
                    // port gives "srv:443".
                    var host = uri.Host + ((uri.Port == 80) ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
                    headers.Add("Host", host);

                    builder.AppendFormat(CultureInfo.InvariantCulture, "\r\n\r\n{0} {1} {2}\r\n", match.Groups["method"].Value, uri.PathAndQuery, match.Groups["protocol"].Value);
                    foreach (var header in (IEnumerable<string>)headers.AllKeys)
                    {
                        builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}\r\n", header, headers[header]);
                    }
                    builder.AppendWindowsLine();
                    return builder.ToString();
                }
                else
                {
                    Uri uri;
                    if (Uri.TryCreate(match.Groups["url"].Value?.TrimStart('/'), UriKind.Absolute, out uri))
                    {
                        builder.AppendFormat(CultureInfo.InvariantCulture, "\r\n\r\n{0} {1} {2}\r\n", match.Groups["method"].Value, uri.PathAndQuery, match.Groups["protocol"].Value);
                        foreach (var header in (IEnumerable<string>)headers.AllKeys)
                        {
                            builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}\r\n", header, headers[header]);
                        }
                        builder.AppendWindowsLine();
                        return builder.ToString();
                    }
                    // With a Host header present and a relative URL, the matched text is kept
                    // exactly as sent.
                    return match.ToString();
                }
            });
        }
    }
}
