/*
 * Serves metadata results with public cache headers and, when the client asks for JSON, converts
 * the stored XML result first. EmitResponse takes the last URL segment as the section name and
 * checks the Accept header. It then either runs the XML path of the base class or calls
 * XmlDocumentToJSONResponse. That method picks a converter by section, resets the headers, and
 * writes the JSON as UTF-8. Some converters rebuild an OData query under the service root and feed
 * the XML to JSONBuilder. Others parse JSON text embedded in the XML, or turn CUI item elements
 * into root objects with nested data arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core
{
    /// <summary>
    /// Keeps the XML body of its base class but replaces all response headers, so the response can
    /// be cached publicly for _maxAge.
    /// </summary>
    internal class MetadataCachableResponse : XMLResponse
    {
        /// <summary>
        /// Cache lifetime written into the max-age directive, which HTTP reads as seconds.
        /// </summary>
        private readonly int _maxAge;
        internal MetadataCachableResponse(XmlDocument response, int maxAge, IInnovatorContext innovatorContext, ICoreLogger logger) : base(response, innovatorContext, logger)
        {
            _maxAge = maxAge;
        }
        protected override void SetupResponseHeaders(HttpResponse resp)
        {
            // Clearing first removes every header set earlier on this response, so only the
            // content type and cache control set below remain.
            resp.Headers.Clear();

            resp.ContentType = "text/xml; charset=utf-8";

            // The max-age goes through the invariant culture so the header stays plain ASCII
            // digits whatever the thread culture, e.g. 3600 gives "public, max-age=3600".
            resp.Headers.CacheControl = string.Format(CultureInfo.InvariantCulture, "public, max-age={0}", _maxAge);
        }
    }
    /// <summary>
    /// Emits JSON instead of XML for supported metadata sections when the Accept header allows it,
    /// and reuses the parent's cache headers in both cases.
    /// </summary>
    internal sealed class MetadataCachableJSONResponse : MetadataCachableResponse
    {
        private readonly IODataMetadata _oDataMetadata;

        internal MetadataCachableJSONResponse(XmlDocument response, int maxAge, IODataMetadata oDataMetadata, IInnovatorContext innovatorContext, ICoreLogger logger) : base(response, maxAge, innovatorContext, logger)
        {
            _oDataMetadata = oDataMetadata;
        }

        public override void EmitResponse(object context)
        {
            var httpContext = (HttpContext)context;
            var httpRequest = httpContext.Request;
            // Segments include the trailing slash of a segment, so a path ending in "GetList/"
            // yields "GetList/", and the supported-section check then fails. The query string is
            // never part of a segment.
            var endpointName = new Uri(httpRequest.GetDisplayUrl()).Segments.LastOrDefault();
            var acceptHeaders = httpRequest.Headers.Accept;

            // A missing Accept header is treated as not asking for JSON. The check is a substring
            // match, so "application/json;odata.metadata=none" also qualifies.
            if (acceptHeaders.Any(x => x.Contains("application/json")) &&
                MetadataResponseDocumentConverter.IsMetadataSectionSupported(endpointName))
            {
                // The stored response document is converted, and the return skips the XML output
                // of the base class.
                XmlDocumentToJSONResponse(Response, httpRequest, httpContext.Response, endpointName);
                return;
            }
            
            // This covers unsupported sections and requests without a JSON Accept value.
            base.EmitResponse(context);
        }

        /// <summary>
        /// The switch compares names with case, but IsMetadataSectionSupported ignores case. A
        /// request to "getlist" is therefore accepted but goes to the default ConvertGetMetadata.
        /// The "...Metadata" sections also fall to the default branch.
        /// </summary>
        private void XmlDocumentToJSONResponse(XmlDocument xmlDoc, HttpRequest httpRequest, HttpResponse httpResponse, string metadataSection)
        {
            JToken requestContent;
            switch (metadataSection)
            {
                case "GetItemType":
                    requestContent = MetadataResponseDocumentConverter.ConvertGetItemTypeMetadata(xmlDoc, _oDataMetadata, httpRequest);
                    break;
                case "GetList":
                    requestContent = MetadataResponseDocumentConverter.ConvertGetListMetadata(xmlDoc, _oDataMetadata, httpRequest);
                    break;
                case "GetLifeCycleStates":
                    requestContent = MetadataResponseDocumentConverter.ConvertGetLifeCycleStatesMetadata(xmlDoc, _oDataMetadata, httpRequest);
                    break;
                case "GetCuiCommands":
                    requestContent = MetadataResponseDocumentConverter.ConvertGetCuiCommandsMetadata(xmlDoc, _oDataMetadata, httpRequest);
                    break;
                case "GetConfigurableUi":
                case "GetWindowsSectionControls":
                    // A POST produces output grouped by item type id, and any other method
                    // produces one flat CUI tree.
                    requestContent = MetadataResponseDocumentConverter.ConvertCUIToJSON(xmlDoc, httpRequest.Method == "POST");
                    break;
                default:
                    requestContent = MetadataResponseDocumentConverter.ConvertGetMetadata(xmlDoc);
                    break;
            }

            // SetupResponseHeaders sets the XML content type, so the JSON content type must be
            // assigned after this call. Swapping the two lines would leave "text/xml".
            SetupResponseHeaders(httpResponse);
            httpResponse.ContentType = "application/json";
            // The invariant culture keeps JSON number and date text independent of the thread
            // culture.
            var output = new StringWriter(CultureInfo.InvariantCulture);
            using (var jsonWriter = new JsonTextWriter(output))
            {
                requestContent.WriteTo(jsonWriter);
            }
            // The whole JSON text is built in memory before being encoded to UTF-8 bytes and
            // written once.
            WriteBody(httpResponse, Encoding.UTF8.GetBytes(output.ToString()));
        }

        /// <summary>
        /// Turns metadata XML results into JSON tokens by one of three routes: OData rebuilding
        /// through JSONBuilder, parsing JSON embedded in a Result node, or reshaping CUI items into
        /// trees.
        /// </summary>
        internal static class MetadataResponseDocumentConverter
        {
            /// <summary>
            /// The fixed OData query options for ItemType metadata. ParseQueryString splits them at
            /// '&amp;' into a "$select" entry and one large "$expand" entry.
            /// </summary>
            const string requestQueryOptionsString = "$select=id,name,label,label_plural,is_versionable,use_src_access,manual_versioning,is_dependent,is_relationship,allow_private_permission,large_icon,auto_search,default_page_size,implementation_type,structure_view,maxrecords,class_structure,show_parameters_tab,open_icon,history_template,instance_data&$expand=history_template($select=id;$expand=History Template Action($select=reated_id;$expand=related_id($select=name))),Property($select=id,name,label,data_type,data_source,class_path,category_by,column_alignment,column_width,default_search,default_value,foreign_property,help_text,help_tooltip,is_hidden,is_hidden2,is_indexed,is_keyed,is_multi_valued,is_required,item_behavior,keyed_name_order,max_range,min_range,order_by,pattern,prec,range_inclusive,readonly,scale,sort_order,stored_length,source_id;$expand=Grid Event($select=grid_event,related_id,source_id;$expand=related_id($select=name,method_type,method_code),source_id($select=name,source_id))),View($select=role,form_classification,type,sort_order,display_priority,show_ssvc,related_id;$expand=related_id($select=name)),TOC View($select=form,start_page,parameters;$expand=related_id($select=name)),Item Action($select=sort_order,related_id;$expand=related_id($select=name,label,location,body,target,type,method,on_complete;$expand=method($select=name,method_type,method_code,comments))),Item Report($select=sort_order,related_id;$expand=related_id($select=name,label,description,location,report_query,target,type,xsl_stylesheet,method;$expand=method($select=name,method_type,method_code,comments))),ITPresentationConfiguration($select=sort_order,related_id,client;$expand=related_id($select=color)),Client Event($select=client_event,related_id;$expand=related_id($select=name)),Morphae($expand=related_id($select=name,label)),DiscussionTemplate($select=id),Can Add($select=related_id,can_add),xItemTypeAllowedProperty($expand=related_id($select=id,name,label,data_type,data_source,class_path,category_by,column_alignment,column_width,default_search,default_value,foreign_property,help_text,help_tooltip,is_hidden,is_hidden2,is_indexed,is_keyed,is_multi_valued,is_required,item_behavior,keyed_name_order,max_range,min_range,order_by,pattern,prec,range_inclusive,readonly,scale,sort_order,stored_length,source_id)),ItemType_xPropertyDefinition($expand=related_id($select=id,name,label,data_type,data_source,class_path,category_by,column_alignment,column_width,default_search,default_value,foreign_property,help_text,help_tooltip,is_hidden,is_hidden2,is_indexed,is_keyed,is_multi_valued,is_required,item_behavior,keyed_name_order,max_range,min_range,order_by,pattern,prec,range_inclusive,readonly,scale,sort_order,stored_length,source_id)),RelationshipType($select=name,label,auto_search,copy_permissions,core,default_page_size,description,grid_view,hide_in_all,inc_rel_key_name,inc_related_key_name,is_list_type,max_occurs,min_occurs,new_show_related,related_notnull,related_option,create_related,use_src_access,source_id,relationship_id,related_id;$expand=Relationship View($select=form,grid,start_page,parameters,related_id),Relationship Grid Event($select=grid_event,related_id;$expand=related_id($select=name,method_type,method_code)))";

            internal static JToken ConvertGetItemTypeMetadata(XmlDocument xmlDoc, IODataMetadata oDataMetadata, HttpRequest request)
            {
                // The path is turned into the OData root, so a path ending in
                // "/MetaData.asmx/GetItemType" becomes one ending in "/odata/". Dropping the query
                // string and keeping the trailing slash makes the relative Uri below append
                // "ItemType" instead of replacing a segment.
                var odataBaseUrl = Regex.Replace(new Uri(request.GetDisplayUrl()).GetLeftPart(UriPartial.Path), @"MetaData\.asmx\/GetItemType", "odata/", RegexOptions.IgnoreCase);
                string itemTypeId = request.Query["id"];
                // A GET addresses one entity, so id "ABC" gives "ItemType('ABC')". Other methods
                // address the whole ItemType set, and the id is inserted without escaping.
                var fragment = request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) ? "('" + itemTypeId + "')" : string.Empty;
                Uri serviceRoot = new Uri(odataBaseUrl);
                // The rules always describe a GET with no headers, whatever the real request
                // method was.
                JSONBuilder jsonBuilder = new JSONBuilder(new ODataRules(new Uri(serviceRoot, "ItemType" + fragment), serviceRoot, "GET", new NameValueCollection(), HttpUtility.ParseQueryString(requestQueryOptionsString), oDataMetadata), oDataMetadata);

                IODataResponse response = null;
                try
                {
                    response = jsonBuilder.Parse(xmlDoc);
                }
                catch (ItemNotFoundException innerException)
                {
                    // A missing item becomes an OData error response, so the client receives error
                    // JSON. Any other exception from Parse propagates.
                    response = ODataRequestController.ProcessException(innerException, null);
                }

                // ResponseContent is JSON text, and it is reparsed so the caller can write it out
                // as a token.
                return JToken.Parse(response.ResponseContent);
            }
            internal static JToken ConvertGetLifeCycleStatesMetadata(XmlDocument xmlDoc, IODataMetadata oDataMetadata, HttpRequest request)
            {
                var odataBaseUrl = Regex.Replace(new Uri(request.GetDisplayUrl()).GetLeftPart(UriPartial.Path), @"MetaData\.asmx\/GetLifeCycleStates", "odata/", RegexOptions.IgnoreCase);
                Uri serviceRoot = new Uri(odataBaseUrl);

                // Life Cycle State results are shaped with only id, name and label selected.
                JSONBuilder jsonBuilder = new JSONBuilder(new ODataRules(new Uri(serviceRoot, "Life Cycle State"), serviceRoot, "GET", new NameValueCollection(), HttpUtility.ParseQueryString("$select=id,name,label"), oDataMetadata), oDataMetadata);

                IODataResponse response = null;
                try
                {
                    response = jsonBuilder.Parse(xmlDoc);
                }
                catch (ItemNotFoundException innerException)
                {
                    response = ODataRequestController.ProcessException(innerException, null);
                }

                return JToken.Parse(response.ResponseContent);
            }

            internal static JToken ConvertGetListMetadata(XmlDocument xmlDoc, IODataMetadata oDataMetadata, HttpRequest request)
            {
                var odataBaseUrl = Regex.Replace(new Uri(request.GetDisplayUrl()).GetLeftPart(UriPartial.Path), @"MetaData\.asmx\/GetList", "odata/", RegexOptions.IgnoreCase);
                // The "id" query value must be present, because it is split below without a null
                // check.
                string listIds = request.Query["id"];
                var serviceRoot = new Uri(odataBaseUrl);

                var oDataURLBaseElement = new Uri(serviceRoot, "List");
                // Each comma-separated id becomes one equality test, so "a,b" gives "id eq 'a' or
                // id eq 'b'". Ids are neither trimmed nor escaped.
                var idsFilter = String.Join(" or ", listIds.Split(',').Select(id => string.Format(CultureInfo.InvariantCulture, "id eq '{0}'", id)));
                // valType=value (any case) expands plain list values, and anything else, including
                // a missing valType, expands filter values with their filter column.
                var valType = string.Equals(request.Query["valType"], "value", StringComparison.OrdinalIgnoreCase)
                    ? "Value($select=value,label,sort_order,inactive)"
                    : "Filter Value($select=value,label,sort_order,filter,inactive)";

                var requestQueryOptions = string.Format(CultureInfo.InvariantCulture, @"$select=id,name&$filter={0}&$expand={1}", idsFilter, valType);
                JSONBuilder jsonBuilder = new JSONBuilder(new ODataRules(oDataURLBaseElement, serviceRoot, "GET", new NameValueCollection(), HttpUtility.ParseQueryString(requestQueryOptions), oDataMetadata), oDataMetadata);

                // Unlike the other OData converters, this one does not catch
                // ItemNotFoundException, so the exception reaches the caller.
                return JToken.Parse(jsonBuilder.Parse(xmlDoc).ResponseContent);
            }
            internal static JToken ConvertGetCuiCommandsMetadata(XmlDocument xmlDoc, IODataMetadata oDataMetadata, HttpRequest request)
            {
                var odataBaseUrl = Regex.Replace(new Uri(request.GetDisplayUrl()).GetLeftPart(UriPartial.Path), @"MetaData\.asmx\/GetCuiCommands", "odata/", RegexOptions.IgnoreCase);
                var serviceRoot = new Uri(odataBaseUrl);

                var oDataURLBaseElement = new Uri(serviceRoot, "CuiCommand");
                // The query also carries a $format option that asks for JSON with
                // odata.metadata=none.
                JSONBuilder jsonBuilder = new JSONBuilder(new ODataRules(oDataURLBaseElement, serviceRoot, "GET",
                    new NameValueCollection(), HttpUtility.ParseQueryString("$select=id,name,execute_handler,can_execute&$format=application/json;odata.metadata=none"), oDataMetadata), oDataMetadata);

                IODataResponse response = null;
                try
                {
                    response = jsonBuilder.Parse(xmlDoc);
                }
                catch (ItemNotFoundException innerException)
                {
                    response = ODataRequestController.ProcessException(innerException, null);
                }

                return JToken.Parse(response.ResponseContent);
            }
            internal static JToken ConvertGetMetadata(XmlDocument xmlDoc)
            {
                // The first Result element nested directly in another Result anywhere in the
                // document is taken, and its text must be JSON.
                XmlNode metadataNode = xmlDoc.SelectSingleNode("//*/Result/Result");
                // A missing or blank node throws ArgumentException instead of returning an empty
                // token.
                if (metadataNode == null || String.IsNullOrWhiteSpace(metadataNode.InnerText))
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Json value result node that contain metadata not found"), "xmlDoc");

                //DateParseHandling.None - datetimezone parser uses cultures and disabled because produce some issues (https://github.com/JamesNK/Newtonsoft.Json/issues/862)
                return JsonConvert.DeserializeObject(metadataNode.InnerText, new JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None }) as JToken;
            }

            /// <summary>
            /// Builds one object keyed by item_type_id. Only Item elements that have a Result child
            /// are visited, and a repeated id overwrites the earlier entry.
            /// </summary>
            private static JToken ConfigurableUIAggregationToJSON(XmlDocument doc)
            {
                var result = new JObject();
                foreach (XmlElement itemTypeNode in doc.SelectNodes("//Result/Item[Result]"))
                {
                    var itemTypeId = itemTypeNode.GetAttribute("item_type_id");
                    var resultNode = itemTypeNode.SelectSingleNode("./Result") as XmlElement;
                    result[itemTypeId] = ConfigurableUIToJSON(resultNode);
                }

                return result;
            }

            /// <summary>
            /// A null result node yields an empty array from TransformCUITree. The parent link
            /// property defaults to parent_menu.
            /// </summary>
            private static JToken ConfigurableUIToJSON(XmlElement resultNode)
            {
                var allMenuObjects = new JArray();
                var parentProperty = "parent_menu";
                //If there is no items the result field is wrong(empty string)
                if (resultNode != null)
                {
                    var cuiItems = resultNode.SelectNodes("Item");
                    // The first Item in document order decides the link property for all items. If
                    // it is a cui_Control, every item is linked through parent_control.
                    if (cuiItems.Count > 0
                        && resultNode.SelectSingleNode("./Item/@type")?.InnerText == "cui_Control") //If we work with the cui_Control level, it is necessary to change some configurations.
                    {
                        parentProperty = "parent_control";
                    }

                    foreach (XmlElement item in cuiItems)
                    {
                        allMenuObjects.Add(ProcessCUIItem(item));
                    }
                }
                return TransformCUITree(allMenuObjects, parentProperty);
            }

            private static JObject ProcessCUIItem(XmlElement itemElement)
            {
                //Copy item attributes first
                var result = new JObject();
                ProcessElementAttributes(result, itemElement);

                foreach (var node in itemElement)
                {
                    if (node is XmlElement xmlElementNode)
                    {
                        if (xmlElementNode.Name.Equals("additional_data", StringComparison.Ordinal))
                        {
                            // Text that is not a JSON object, including empty text, becomes {}. A
                            // second additional_data element would make Add throw, because the key
                            // already exists.
                            var additionData = JObjectTryParse(xmlElementNode.InnerText) ?? JObject.Parse("{}");
                            result.Add("additional_data", additionData);
                        }
                        else
                        {
                            ProcessPropertyElementValue(result, xmlElementNode);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Except for id, the element's attributes are added as "element@attr" keys. The
            /// element's own value is null when is_null="1", otherwise its text. For example,
            /// &lt;parent_menu keyed_name="X"&gt;7&lt;/parent_menu&gt; gives
            /// "parent_menu@keyed_name":"X" and "parent_menu":"7".
            /// </summary>
            private static void ProcessPropertyElementValue(JObject resultObject, XmlElement element)
            {
                if (!element.Name.Equals("id", StringComparison.Ordinal)) {
                    ProcessElementAttributes(resultObject, element);
                }
                string toJObjectValue = (element.GetAttribute("is_null") == "1") ? null : element.InnerText;
                resultObject[element.Name] = toJObjectValue;
            }

            /// <summary>
            /// Only JsonReaderException is swallowed and turned into null; other exceptions still
            /// propagate.
            /// </summary>
            private static JObject JObjectTryParse(string json)
            {
                JObject res = null;
                try
                {
                    res = JObject.Parse(json);
                }
                catch (JsonReaderException)
                {
                    return null;
                }
                return res;
            }

            /// <summary>
            /// is_null and xml:lang are never copied. Add throws if two attributes map to the same
            /// key, for example one already added from an earlier element with the same name.
            /// </summary>
            private static void ProcessElementAttributes(JObject resultObject, XmlElement element)
            {
                foreach (XmlAttribute attr in element.Attributes)
                {
                    //Skip some attributes
                    if (!attr.Name.Equals("is_null", StringComparison.Ordinal)
                        && !attr.Name.Equals("xml:lang", StringComparison.Ordinal))
                    {
                        var prop = element.Name.Equals("Item", StringComparison.Ordinal)
                            ? new JProperty(string.Format(CultureInfo.InvariantCulture, "@{0}", attr.Name), attr.Value)
                            : new JProperty(string.Format(CultureInfo.InvariantCulture, "{0}@{1}", element.Name, attr.Name), attr.Value);
                        resultObject.Add(prop);
                    }
                }
            }

            /// <summary>
            /// Follows parent ids upward until an object has an empty link, so for C→B→A it returns
            /// A. Ids must match exactly in case, and every parent must exist, or the lookup yields
            /// null.
            /// </summary>
            private static JObject GetMostTopParentMenu(JArray allObjects, JObject currentObject, string parentProperty)
            {
                var parentId = currentObject.Value<string>(parentProperty);
                JObject parentObject = allObjects.FirstOrDefault(x => string.Equals(x.Value<string>("@id"), currentObject.Value<string>(parentProperty), StringComparison.Ordinal)) as JObject;
                while (!string.IsNullOrEmpty(parentObject.Value<string>(parentProperty)))
                {
                    parentId = parentObject.Value<string>(parentProperty);
                    parentObject = allObjects.FirstOrDefault(x => string.Equals(x.Value<string>("@id"), parentId, StringComparison.Ordinal)) as JObject;
                }
                return parentObject;
            }

            /// <summary>
            /// The work runs in three passes over a copy. First, each linked item's name is
            /// recorded on its parent: in "roots" when the parent has no link property, otherwise
            /// in "children". Second, roots with direct children get an empty "data" array. Third,
            /// every non-root item is appended to the data of its top root. For A (root), B→A, C→B,
            /// this gives A.roots=[B], B.children=[C] and A.data=[B, C].
            /// </summary>
            internal static JArray TransformCUITree(JArray menuJArray, string parentProperty)
            {
                // Working on a deep copy leaves the caller's array without the added roots,
                // children and data properties.
                var cuiItemsCopy = new JArray(menuJArray.DeepClone() as JArray);

                //Get all roots
                foreach (JObject item in cuiItemsCopy)
                {
                    //Get parent Item
                    var parentId = item.Value<string>(parentProperty);
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        // This lookup ignores case, while the later passes compare ids with case.
                        // An unknown parent id throws ArgumentException.
                        var parentItem = cuiItemsCopy.FirstOrDefault(x => string.Equals(x.Value<string>("@id"), parentId, StringComparison.OrdinalIgnoreCase)) as JObject;
                        if (parentItem == null)
                        {
                            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Parent container with id '{0}' is not found", parentId));
                        }
                        if (parentItem[parentProperty] == null)
                        {
                            if (!(parentItem["roots"] is JArray))
                            {
                                parentItem["roots"] = new JArray();
                            }
                            (parentItem["roots"] as JArray).Add(item.Value<string>("name"));
                        }
                        else
                        {
                            if (!(parentItem["children"] is JArray))
                            {
                                parentItem["children"] = new JArray();
                            }
                            (parentItem["children"] as JArray).Add(item.Value<string>("name"));
                        }
                    }
                }

                // Roots are the items whose link is missing or empty.
                var rootObjectsArray = new JArray(cuiItemsCopy.Where(x => string.IsNullOrEmpty(x.Value<string>(parentProperty))));

                //Create data array
                foreach (JObject rootMenu in rootObjectsArray)
                {
                    // Only roots with direct children get a data array. Every descendant's chain
                    // passes through some direct child of its root, so the third pass always finds
                    // an array.
                    if (cuiItemsCopy.Any(x => string.Equals(rootMenu.Value<string>("@id"), x.Value<string>(parentProperty), StringComparison.Ordinal)))
                    {
                        rootMenu["data"] = new JArray();
                    }
                }
                //Fill data arrays
                foreach (JObject childCUIObject in cuiItemsCopy.Where(x => !string.IsNullOrEmpty(x.Value<string>(parentProperty))))
                {
                    // The top-level ancestor decides which root's data array receives this item,
                    // however deep the item sits.
                    var parentId = GetMostTopParentMenu(cuiItemsCopy, childCUIObject, parentProperty).Value<string>("@id");
                    (rootObjectsArray.First(x => string.Equals(x.Value<string>("@id"), parentId, StringComparison.Ordinal))["data"] as JArray).Add(childCUIObject);
                }
                return rootObjectsArray;
            }

            /// <summary>
            /// These sections may be served as JSON. The names ending in "Metadata" have no case of
            /// their own in the switch and use ConvertGetMetadata.
            /// </summary>
            static readonly string[] _supportedSections = new[] { "GetConfigurableUi", "GetWindowsSectionControls",
                "GetItemType", "GetList", "GetLifeCycleStates", "GetItemTypesMetadata", "GetConfigurableUiMetadata", "GetListsMetadata", "GetWindowsSectionControlsMetadata", "GetCuiCommands", "GetCuiCommandsMetadata" };
            internal static bool IsMetadataSectionSupported(string sectionName)
            {
                return _supportedSections.Contains(sectionName, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Converts the CUI metadata request to JSON, both with or without aggregation.
            /// </summary>
            /// <param name="isAggregateResponse">
            /// The flag to show how the response will be converted to json.
            /// Sometimes we need to return the response as a list of the CUI commands (in this case set the flag in the false state).
            /// Also we can aggregate these responses and then there will be a list of the commands, grouped by the ItemTypeId.
            /// </param>
            /// <returns>The JToken response.</returns>
            internal static JToken ConvertCUIToJSON(XmlDocument responseDoc, bool isAggregateResponse = false)
            {
                // Faults are checked before any content: a non-zero fault becomes an error object,
                // and a zero fault becomes an empty array.
                if (Soap.HasNonZeroFault(responseDoc))
                {
                    return ProcessResponseFault(responseDoc);
                }

                if (Soap.HasZeroFault(responseDoc))
                {
                    return ProcessResponseZeroFault();
                }

                // The two shapes differ. Aggregation returns an object keyed by item type id,
                // while the non-aggregated form returns an array of root objects.
                if (isAggregateResponse)
                {
                    return ConfigurableUIAggregationToJSON(responseDoc);
                }
                else
                {
                    return ConfigurableUIToJSON(Soap.GetResultNodeFromResponse(responseDoc));
                }
            }

            private static JToken ProcessResponseFault(XmlDocument doc)
            {
                var message = Soap.GetHumanReadableFaultMessage(doc);
                // The fault is located whether or not the envelope, body and fault elements use
                // the SOAP envelope namespace. faultcode itself is matched without a namespace.
                var node = doc.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/faultcode");
                // A blank or missing fault code falls back to "InternalError", giving
                // {"error":{"code":...,"message":...}}.
                var code = !string.IsNullOrWhiteSpace(node?.InnerText) ? node.InnerText : "InternalError";
                var error = new JObject
                {
                    { "code", code },
                    { "message", message }
                };

                return new JObject { { "error", error } };
            }

            private static JToken ProcessResponseZeroFault()
            {
                return new JArray();
            }
        }
    }
}
