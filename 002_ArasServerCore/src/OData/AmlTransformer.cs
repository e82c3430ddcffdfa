/*
 * Converts Aras AML item XML into OData request definitions and JSON payloads. ItemToRequestData
 * picks the Item elements. A single item goes through ProcessSingleItem, which yields one
 * url/method/request_body/headers element. Several items go through ProcessAML, which wraps their
 * requests into one multipart $batch body. Non-method actions are mapped to a verb and resource
 * path by GetResourcePathAndXPath, which walks into a single nested item for updates. GET requests
 * take a query string built by QueryOptions from the item's criteria and attributes; other verbs
 * take a JSON body from TransformToJSON, which turns properties into values or @odata.bind
 * references and relationships into arrays. The request executor is only used to look up ids of
 * related items given by criteria alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.OData
{
	internal static class AmlTransformer
	{
		/// <summary>
		/// Indented JSON text of ProcessItem's result; ProcessSingleItem uses it as the body of
		/// every non-GET request.
		/// </summary>
		internal static string TransformToJSON(XmlElement itemElement, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor)
		{
			return JsonSerializeHelper.SerializeJObject(TransformToJSONObject(itemElement, metadata, requestExecutor), Newtonsoft.Json.Formatting.Indented);
		}

		internal static JObject TransformToJSONObject(XmlElement itemElement, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor)
		{
			return ProcessItem(itemElement, metadata, requestExecutor);
		}
		
		private static JObject ProcessItem(XmlElement itemElement, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor)
		{
			var resultObj = new JObject();
			var itemType = itemElement.GetAttribute("type");
			var itemId = itemElement.GetAttribute("id");
			var action = itemElement.GetAttribute("action");

			if ("delete".Equals(action, StringComparison.Ordinal))
			{
				return resultObj;
			}

			if ("purge".Equals(action, StringComparison.Ordinal))
			{
				resultObj.Add(new JProperty("@aras.action", action));
				return resultObj;
			}

			if (!"get".Equals(action, StringComparison.Ordinal))
			{
				resultObj.Add(new JProperty("@aras.action", action));
			}

			if (!string.IsNullOrEmpty(itemType))
			{
				// Wrapping in quotes before parsing makes the value a JSON string token rather
				// than an arbitrary JSON value.
				resultObj.Add("@odata.type", JToken.Parse("\"" + itemType + "\""));
			}

			if (!string.IsNullOrEmpty(itemId))
			{
				resultObj.Add("id", JToken.Parse("\"" + itemId + "\""));
			}
			
			// Every child element except Relationships is treated as a property, and
			// ProcessProperty decides between a plain value, null, a bind reference or a nested
			// object. A later element with the same name replaces an earlier one.
			foreach (XmlElement propertyElement in itemElement.SelectNodes("*[name()!='Relationships']"))
			{
				var property = ProcessProperty(itemElement, propertyElement, metadata, requestExecutor);

				// Note: setting via indexer to avoid exception in case when property is already added to JObject
				resultObj[property.Name] = property.Value;
			}

			return ProcessRelationships(resultObj, itemElement, metadata, requestExecutor);
		}

		/// <summary>
		/// Groups related items by their type attribute, each group under a key of that type
		/// holding an array. For example, two related items of type "Part BOM" give "Part BOM": [
		/// {...}, {...} ]. Each element goes through ProcessItem, so a related item with action
		/// "delete" appears as {} in its array.
		/// </summary>
		private static JObject ProcessRelationships(JObject resultObject, XmlElement itemNode, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor)
		{
			if (itemNode["Relationships"] != null)
			{
				foreach (XmlElement relatedItemNode in itemNode["Relationships"].SelectNodes("./Item"))
				{
					string relatedItemType = relatedItemNode.GetAttribute("type");

					if (resultObject[relatedItemType] == null)
					{
						resultObject.Add(relatedItemType, new JArray());	
					}

					((JArray)resultObject[relatedItemType]).Add(ProcessItem(relatedItemNode, metadata, requestExecutor));
				}
			}

			return resultObject;
		}

		private static JProperty ProcessProperty(XmlElement parentElement, XmlElement propertyElement, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor)
		{
			var name = propertyElement.LocalName;

			// is_null = "0", "1", "is_not_null" is equal to attribute absent
			if (propertyElement.GetAttribute("is_null") == "1")
			{
				return new JProperty(name, null);
			}

			// propertyElement["Item"]: property may have internal Item element for the single associated item without "action" attribute
			// in this case .@type is not set so type is need to be determined by property name using metadata
			string relatedType;
			if (propertyElement["Item"] != null && propertyElement["Item"].HasAttribute("type"))
			{
				relatedType = propertyElement["Item"].GetAttribute("type");
			}
			else
			{
				try
				{
					// Both exception types map to a null type, which later sends the property down
					// the plain text-value path instead of a bind.
					relatedType = metadata.GetTypeOfRelatedItem(parentElement.GetAttribute("type"), name);
				}
				catch (ItemNotFoundException)
				{
					// Item type could be current and has OData metadata and ItemType metadata
					relatedType = null;
				}
				catch (ArgumentNullException)
				{
					// Item type could be void and has no OData metadata
					relatedType = null;
				}
			}

			// propertyElement["Item"]: Can have related item definition: 
			// 1) get/add/merge reporesented by <Item type="TYPE" action="get/add/merge"> 
			// 2) selecting related item by filter represented by <Item type="TYPE" action="get" where="(name='Req')" /> 
			if (propertyElement["Item"] != null)
			{
				// A bare or "get" inline Item only identifies an existing item, so it is written
				// as a reference rather than as content.
				if (!propertyElement["Item"].HasAttribute("action") || "get".Equals(propertyElement["Item"].GetAttribute("action"), StringComparison.Ordinal))
				{
					var itemId = propertyElement["Item"].GetAttribute("id");

					if(string.IsNullOrEmpty(itemId))
					{
						// With no id attribute, the inline Item's XML is run as a GET through the
						// executor, and the value at //Result/Item/id of the response becomes the
						// id to bind.
						var query = BaseXml.CreateNewXMLDocument(propertyElement["Item"].OuterXml);
						
						itemId = XmlItem.GetItemProperty(requestExecutor.ApplyAML(query, HttpRequestMethod.Get), "//Result/Item/id");
					}

					if (string.IsNullOrEmpty(itemId))
					{
						// Reached when neither the attribute nor the server lookup gives an id.
						throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Getting related items using filtering is not implemented. Criteria: {0}", propertyElement["Item"].OuterXml));
					}

					var odataValue = string.Format(CultureInfo.InvariantCulture, "{0}('{1}')", relatedType, itemId);
					name = string.Format(CultureInfo.InvariantCulture, "{0}@odata.bind", name);
					return new JProperty(name, odataValue);
				}
			}

			// Processing inline Item that has action not equal to "get"
			if (propertyElement["Item"] != null && !"skip".Equals(propertyElement["Item"].GetAttribute("action"), StringComparison.Ordinal))
			{
				// Nested add/update/merge content is serialized as an inline entity under the
				// property's own name. Items with action "skip" fall through to the bind or value
				// path below.
				return new JProperty(propertyElement.LocalName, ProcessItem(propertyElement["Item"], metadata, requestExecutor));
			}

			// Result will be odata.bind with id or null when not found
			// if relatedType is null then nextParam is value of property
			string itemValue;
			if (!string.IsNullOrEmpty(relatedType))
			{
				// Checking when expression is null
				var relatedId = propertyElement["Item"] != null ? propertyElement["Item"].GetAttribute("id") : propertyElement.InnerText;

				itemValue = string.Format(CultureInfo.InvariantCulture, "{0}('{1}')", relatedType, relatedId);
				name = string.Format(CultureInfo.InvariantCulture, "{0}@odata.bind", name);
			}
			else
			{
				itemValue = propertyElement.InnerText;
			}

			return new JProperty(name, itemValue);
		}

		/// <summary>
		/// Actions treated as data operations. Any other non-empty action is taken as a server
		/// method name.
		/// </summary>
		private readonly static string[] StandardActions = new string[] { "get", "add", "create", "update", "merge", "delete", "purge", "edit" };

		/// <summary>
		/// The Contains check is case-sensitive, so "Get" or "ADD" count as method calls.
		/// </summary>
		private static bool IsMethodCall(XmlElement item)
		{
			var action = item.GetAttribute("action");

			// Any non-empty action outside the standard list is treated as a server method call.
			return !string.IsNullOrEmpty(action) && !StandardActions.Contains(action);
		}

		/// <summary>
		/// Converts AML to internal request definition.
		/// </summary>
		internal static XmlElement ItemToRequestData(XmlElement item, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor, IGuidModule guidModule)
		{
			// Item elements are looked for as direct children first, then under an AML wrapper.
			// More than one makes a $batch request, exactly one makes a plain request with JSON
			// headers, and none is an error.
			var itemNodes = item.SelectNodes("Item");

			if (itemNodes.Count == 0)
			{
				itemNodes = item.SelectNodes("./AML/Item");
			}

			if (itemNodes.Count > 1)
			{
				// Batch request
				return ProcessAML(itemNodes, metadata, requestExecutor, guidModule);
			}
			if (itemNodes.Count == 1)
			{
				return ProcessSingleItem((XmlElement)itemNodes[0], metadata, false, requestExecutor);
			}

			throw new ArgumentException("Items in AML were not found");
		}

		/// <summary>
		/// Builds one request description as a new, unattached Item element with url, method,
		/// request_body and headers. forAml picks the header format that ProcessAML reads back.
		/// Method calls become a POST to Type/method.Name or Type('id')/method.Name with the whole
		/// item as JSON. Other actions take their verb and path from GetResourcePathAndXPath, and
		/// GET adds a query string.
		/// </summary>
		private static XmlElement ProcessSingleItem(XmlElement itemNode, IODataMetadata metadata, bool forAml, IInnovatorRequestsExecutor requestExecutor)
		{
			IDictionary<string, string> additionalRequestHeaders = new Dictionary<string, string>();

			var optionsQueryString = string.Empty;
			string requestData;
			string resourcePath;

			if (itemNode.HasAttribute("where"))
			{
				throw new NotImplementedException("Where condition is not implemented");
			}

			var methodName = itemNode.GetAttribute("action");

			HttpRequestMethod requestMethod;

			if(IsMethodCall(itemNode))
			{
				if (itemNode.HasAttribute("id"))
				{
					resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}('{1}')/method.{2}", itemNode.GetAttribute("type"), itemNode.GetAttribute("id"), methodName);
				}
				else
				{
					resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}/method.{1}", itemNode.GetAttribute("type"), methodName);
				}

				requestData = JsonSerializeHelper.SerializeXmlNode(itemNode, Newtonsoft.Json.Formatting.Indented, true);

				// The XML-to-JSON serializer writes attributes as keys starting with "@". The
				// replacement renames them, e.g. "@type": becomes "@aras.type":.
				var regex = new Regex("\"(@.*?)\":");

				requestData = regex.Replace(requestData, match =>
				{
					return match.Value.Replace("@", "@aras.");
				});

				requestMethod = HttpRequestMethod.Post;
			}
			else
			{
				string xPath;
				GetResourcePathAndXPath(itemNode, out resourcePath, out xPath, out methodName);

				// Turns the verb string produced by GetResourcePathAndXPath (GET, POST, DELETE or
				// PATCH) into the enum, ignoring case.
				requestMethod = (HttpRequestMethod)Enum.Parse(typeof(HttpRequestMethod), methodName, true);

				// Note: doGetItem="0" is used only when "get" action  is used in scope of AML batch request
				if (itemNode.GetAttribute("doGetItem") == "0" &&
					requestMethod != HttpRequestMethod.Get &&
					requestMethod != HttpRequestMethod.None)
				{
					additionalRequestHeaders.Add("Prefer", "return=minimal");
				}

				// maxRecords is added to any existing Prefer value after a semicolon. For example,
				// doGetItem="0" with maxRecords="10" on a PATCH gives
				// "return=minimal;odata.maxpagesize=10".
				if (itemNode.HasAttribute("maxRecords"))
				{
					if (additionalRequestHeaders.Keys.Contains("Prefer"))
					{
						additionalRequestHeaders["Prefer"] += ";odata.maxpagesize=" + itemNode.GetAttribute("maxRecords");
					}
					else
					{
						additionalRequestHeaders["Prefer"] = "odata.maxpagesize=" + itemNode.GetAttribute("maxRecords");
					}
				}

				requestData = string.Empty;
				if (requestMethod == HttpRequestMethod.Get)
				{
					optionsQueryString = QueryOptions.ParseFromXmlItem(itemNode, metadata).ToString();
				}
				else
				{
					// xPath is "." for the item itself, or a path into the nested item the update
					// targets, e.g. "./owned_by_id/Item" or "./Relationships/Item".
					var innerItemNode = itemNode.SelectSingleNode(xPath) as XmlElement;
					var innerItemAction = innerItemNode.GetAttribute("action");

					// Inline related items not marked "get" are only accepted when the target
					// itself is being added, created or merged.
					if (innerItemAction!="add" && innerItemAction != "create" && innerItemAction != "merge" && 
                        innerItemNode.SelectNodes("./*/Item[not(@action='get')]").Count > 0 && innerItemNode.ChildNodes.Count>0)
                    {
						throw new ArgumentException("The entity in request payload MUST NOT contain related entities" +
						                            " as inline content");
					}
					requestData = TransformToJSON(itemNode.SelectSingleNode(xPath) as XmlElement, metadata, requestExecutor);
				}

				// Only GET requests can reach here with a non-empty query string; the resource
				// path gets it after a "?".
				if (!string.IsNullOrWhiteSpace(optionsQueryString))
				{
					resourcePath = resourcePath + "?" + optionsQueryString;
				}
			}

			var result = itemNode.OwnerDocument.CreateElement("Item");

			XmlItem.SetItemProperty(result, "url", resourcePath);
			XmlItem.SetItemProperty(result, "method", requestMethod.ToString().ToUpperInvariant());
			XmlItem.SetItemProperty(result, "request_body", requestData);

			// The single-request path stores headers as a JSON object. The batch path stores them
			// as "Name: value" lines joined by CRLF, which ProcessAML copies straight into each
			// part.
			if (!forAml)
			{
				// Use only for PATCH API
				XmlItem.SetItemProperty(result, "headers", Newtonsoft.Json.JsonConvert.SerializeObject(additionalRequestHeaders));
			}
			else
			{
				// Use only for batch POST API
				XmlItem.SetItemProperty(result, "headers", string.Join("\r\n", additionalRequestHeaders.Select(x => x.Key + ": " + x.Value)));
			}

			return result;
		}

		/// <summary>
		/// Writes an OData multipart batch: one batch part holding one changeset, with each item as
		/// an application/http part numbered by Content-ID from 1. "get" items are rejected before
		/// any conversion, and the comparison here ignores case. With an empty list the body is
		/// only the closing batch boundary. The result is a POST to $batch whose Content-Type
		/// header names the batch boundary.
		/// </summary>
		internal static XmlElement ProcessAML(XmlNodeList itemNodes, IODataMetadata metadata, IInnovatorRequestsExecutor requestExecutor, IGuidModule guidModule)
		{
			var requestDataAml = BaseXml.CreateNewXMLDocument("<Item />").DocumentElement;
			var batchRequestItems = new List<XmlElement>();

			foreach (XmlElement amlItemNode in itemNodes)
			{
				if (amlItemNode.GetAttribute("action").Equals("get", StringComparison.OrdinalIgnoreCase))
				{
					throw new NotImplementedException("Get method inside batch requests is not implemented");
				}

				batchRequestItems.Add(ProcessSingleItem(amlItemNode, metadata, true, requestExecutor));
			}

			// Boundary should not have dots. It leads to Internal Server Error
			var mBoundaryGuid = "batch_" + guidModule.NewId();
			var changeSetBoundaryGuid = "changeset_" + guidModule.NewId();

			var sb = new StringBuilder();

			if (batchRequestItems.Count > 0)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "--{0}", mBoundaryGuid);
				sb.AppendWindowsLine();
				sb.AppendFormat(CultureInfo.InvariantCulture, "Content-Type: multipart/mixed; boundary={0}", changeSetBoundaryGuid);
				sb.AppendWindowsLine();
				sb.AppendWindowsLine();

				int i = 1;
				foreach (var item in batchRequestItems)
				{
					// Every part gets a JSON content type ahead of the item's own headers. The
					// trim removes the trailing CRLF left when those headers are empty.
					var batchItemHeaders = "Content-Type: application/json\r\n" + XmlItem.GetItemProperty(item, "headers");

					// Trailing new lines were removed because they contradict application/http batch HTTP extension
					batchItemHeaders = batchItemHeaders.Trim(new char[] { '\r', '\n' });

					sb.AppendFormat(CultureInfo.InvariantCulture, "--{0}", changeSetBoundaryGuid);
					sb.AppendWindowsLine();
					sb.Append("Content-Type: application/http");
					sb.AppendWindowsLine();
					sb.AppendFormat(CultureInfo.InvariantCulture, "Content-ID: {0}", i);
					sb.AppendWindowsLine();
					sb.AppendWindowsLine();
					// Request line with the relative resource path, e.g. "PATCH Part('A')
					// HTTP/1.1".
					sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} HTTP/1.1", XmlItem.GetItemProperty(item, "method"), XmlItem.GetItemProperty(item, "url"));
					sb.AppendWindowsLine();
					sb.Append(batchItemHeaders);
					sb.AppendWindowsLine();
					sb.AppendWindowsLine();
					sb.Append(XmlItem.GetItemProperty(item, "request_body"));
					sb.AppendWindowsLine();

					i++;
				}

				sb.AppendFormat(CultureInfo.InvariantCulture, "--{0}--", changeSetBoundaryGuid);
				sb.AppendWindowsLine();
			}

			sb.AppendFormat(CultureInfo.InvariantCulture, "--{0}--", mBoundaryGuid);

			XmlItem.SetItemProperty(requestDataAml, "url", "$batch");
			XmlItem.SetItemProperty(requestDataAml, "request_body", sb.ToString());
			XmlItem.SetItemProperty(requestDataAml, "method", "POST");

			var headersJson = string.Format(CultureInfo.InvariantCulture, "{{\"Content-Type\": \"multipart/mixed; boundary={0}\"}}", mBoundaryGuid);
			XmlItem.SetItemProperty(requestDataAml, "headers", headersJson);

			return requestDataAml;
		}

		/// <summary>
		/// Counts child nodes, other than Relationships, that contain an Item element, i.e.
		/// properties that carry a nested item.
		/// </summary>
		private static int GetCountOfItemProperties(XmlElement item)
		{
			int numOfItemProperies = 0;

			if (item.HasChildNodes)
			{
				for (int i = 0; i < item.ChildNodes.Count; i++)
				{
					if (!item.ChildNodes[i].Name.Equals("Relationships",StringComparison.Ordinal) && item.ChildNodes[i]["Item"] != null)
					{
						numOfItemProperies++;
					}
				}
			}

			return numOfItemProperies;
		}

		/// <summary>
		/// Refines an update into the request that the nested content really needs, appending to
		/// the shared path and XPath builders and recursing through single nested items. Multiple
		/// children with a nested add/update, or more than one non-"get" nested item, are rejected.
		/// With exactly one child node that holds an Item, or exactly one relationship, the method
		/// and target move to that item. Otherwise the builders are left as they are and the
		/// request is a PATCH of the item itself.
		/// </summary>
		internal static void GetResourcePathAndXPathForUpdate(XmlElement item, StringBuilder resourcePathSb, StringBuilder xPathSb, ref string requestMethod)
		{
			// PATCH is default method in case of no action attribute and there is/are child element(s)
			requestMethod = "PATCH";

			//  Checking if attribute action in any of Item is NOT "add" or "update"
			//  In this case SHOULD be error
			if ((item.ChildNodes.Count > 1) &&
				item.SelectNodes("./*/Item[@action='add' or @action='update']").Count != 0 || item.SelectNodes("./*/Item[not(@action='get')]").Count > 1)
			{
				throw new ArgumentException("PATCH request can't contain nested items");
			}

			// Situation when Item consists of one Property Item is present. 
			// Property Item must have UPDATE method or one of INSTANCE method (POST, GET, DELETE)
			if ((item.ChildNodes.Count == 1) && GetCountOfItemProperties(item) == 1)
			{
				// Note: update action is implied as default
				if ("add".Equals(item.ChildNodes[0]["Item"].GetAttribute("action"), StringComparison.Ordinal))
				{
					// Example: <Item type="Part" id="A" action="edit"><owned_by_id><Item
					// action="add"/></owned_by_id></Item> yields POST Part('A')/owned_by_id with
					// xPath ./owned_by_id/Item.
					requestMethod = "POST";
					xPathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}/Item", item.ChildNodes[0].Name);
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}", item.ChildNodes[0].Name);
				}
				else if ("delete".Equals(item.ChildNodes[0]["Item"].GetAttribute("action"), StringComparison.Ordinal))
				{
					requestMethod = "DELETE";
					xPathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}/Item", item.ChildNodes[0].Name);
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}", item.ChildNodes[0].Name);
				}
				else
				{
					requestMethod = "PATCH";
					xPathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}/Item", item.ChildNodes[0].Name);
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}", item.ChildNodes[0].Name);
					// The nested item is itself an update, so the same rules are applied to it,
					// extending the path and XPath one more level.
					GetResourcePathAndXPathForUpdate(item.ChildNodes[0]["Item"], resourcePathSb, xPathSb, ref requestMethod);
				}
			}
			else if (item.ChildNodes.Count == 1 && item["Relationships"] != null && item["Relationships"].ChildNodes.Count == 1)
			{
				// Here the single child node is Relationships with one child; its Item decides the
				// request, and the path segment is the relationship type rather than a property
				// name.
				var relationshipItemXmlElement = item["Relationships"]["Item"];

				if (relationshipItemXmlElement.GetAttribute("action") == "add")
				{
					requestMethod = "POST";
					xPathSb.Append("/Relationships/Item");

					//nameof() not used to avoid the dependency on .NETFramework 4.6
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}", relationshipItemXmlElement.GetAttribute("type"));
				}
				else if (relationshipItemXmlElement.GetAttribute("action") == "delete")
				{
					requestMethod = "DELETE";
					xPathSb.Append("/Relationships/Item");

					//nameof() not used to avoid the dependency on .NETFramework 4.6
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}/$ref?$id={0}('{1}')", relationshipItemXmlElement.GetAttribute("type"), relationshipItemXmlElement.GetAttribute("id"));
				}
				else
				{
					// In case of method don't equals to add or delete IPM RequestData will use default method POST
					//nameof() not used to avoid the dependency on .NETFramework 4.6
					resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "/{0}('{1}')", relationshipItemXmlElement.GetAttribute("type"), relationshipItemXmlElement.GetAttribute("id"));
					// Note: update action is implied as default
					requestMethod = "PATCH";
					xPathSb.Append("/Relationships/Item");

					// item.ChildNodes[0] is the Relationships element here, so this recurses into
					// the relationship item itself.
					GetResourcePathAndXPathForUpdate(item.ChildNodes[0]["Item"], resourcePathSb, xPathSb, ref requestMethod);
				}
			}
		}

		/// <summary>
		/// Starts the path as Type('id'), or as Type alone when id is empty. get maps to GET,
		/// add/create to POST and delete/purge to DELETE. Every other action reaching here (update,
		/// edit, merge or none) starts as PATCH and is refined by GetResourcePathAndXPathForUpdate.
		/// </summary>
		internal static void GetResourcePathAndXPath(XmlElement item, out string resourcePath, out string xPath, out string requestMethod)
		{
			StringBuilder resourcePathSb = new StringBuilder();

			//Start value of xPath contains '.' which is used for simple XMLNode.SelectSingleNode(xPath)
			StringBuilder xPathSb = new StringBuilder(".");

			if(!string.IsNullOrEmpty(item.GetAttribute("id")))
			{
				resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "{0}('{1}')", item.GetAttribute("type"), item.GetAttribute("id"));
			}
			else
			{
				resourcePathSb.AppendFormat(CultureInfo.InvariantCulture, "{0}", item.GetAttribute("type"));
			}

			if ("get".Equals(item.GetAttribute("action"), StringComparison.Ordinal))
			{
				requestMethod = "GET";
			}
			else if ("add".Equals(item.GetAttribute("action"), StringComparison.Ordinal) || 
					 "create".Equals(item.GetAttribute("action"), StringComparison.Ordinal))
			{
				requestMethod = "POST";
			}
			else if ("delete".Equals(item.GetAttribute("action"), StringComparison.Ordinal) ||
					   "purge".Equals(item.GetAttribute("action"), StringComparison.Ordinal))
			{
				requestMethod = "DELETE";
			}
			else
			{
				requestMethod = "PATCH";
				GetResourcePathAndXPathForUpdate(item, resourcePathSb, xPathSb, ref requestMethod);
			}

			resourcePath = resourcePathSb.ToString();
			xPath = xPathSb.ToString();
		}

		#region Nested classes

		/// <summary>
		/// Holds OData query options for a GET item and renders them with ToString; nested expands
		/// are QueryOptions of their own.
		/// </summary>
		internal class QueryOptions : IQueryOptions
		{
			/// <summary>
			/// Splits an entry like "owned_by_id(name,keyed_name)" into the name before the first
			/// "(" and everything up to the last ")".
			/// </summary>
			private static readonly Regex NestedExpandRegexp = new Regex("(?<expand_prop_name>.*?)\\((?<expand_select_statement>.*)\\)");

			private QueryOptions()
			{
			}

			/// <summary>
			/// Parses a select attribute into Select entries and nested Expand entries. Entries
			/// that are neither "*" nor a property name of the item type are dropped silently.
			/// "name(...)" entries become a nested expand for the related type, and the name is
			/// also added to Select. Filter, OrderBy, Top and Skip stay null.
			/// </summary>
			private QueryOptions(string itemTypeName, string selectAttributeValue, IODataMetadata metadata)
			{
				var select = new List<string>();
				Expand = new Dictionary<string, IQueryOptions>();
				Select = select;

				var selectConditions = SplitSelectCondition(selectAttributeValue);

				var itemTypeProperties = metadata.GetPropertiesNamesForItemType(itemTypeName);

				foreach (var selectCondition in selectConditions)
				{
					if (NestedExpandRegexp.IsMatch(selectCondition))
					{
						var matchedNestedExpand = NestedExpandRegexp.Match(selectCondition);

						if (matchedNestedExpand.Groups["expand_prop_name"].Value == "*" || itemTypeProperties.Contains(matchedNestedExpand.Groups["expand_prop_name"].Value))
						{
							string relatedItemType;
							try
							{
								relatedItemType = metadata.GetTypeOfRelatedItem(itemTypeName, matchedNestedExpand.Groups["expand_prop_name"].Value);
							}
							catch (ArgumentNullException)
							{
								// Item type could be void
								relatedItemType = null;
							}

							Expand.Add(matchedNestedExpand.Groups["expand_prop_name"].Value, new QueryOptions(relatedItemType, matchedNestedExpand.Groups["expand_select_statement"].Value, metadata));
							select.Add(matchedNestedExpand.Groups["expand_prop_name"].Value);
						}
					}
					else
					{
						if (selectCondition == "*" || itemTypeProperties.Contains(selectCondition))
						{
							select.Add(selectCondition);
						}
					}
				}
			}

			/// <summary>
			/// Builds options from an AML GET item. Child criteria become the filter, joined with
			/// "and", and nested items marked isCriteria="0" become expands. orderBy overrides
			/// order_by when both exist. pagesize sets $top, and page with pagesize sets $skip.
			/// Example: page="3" pagesize="20" gives top 20 and skip 40; page="0" gives -20, which
			/// is clamped to 0. Non-numeric paging values make int.Parse throw.
			/// </summary>
			internal static IQueryOptions ParseFromXmlItem(XmlElement item, IODataMetadata metadata)
			{
				var queryOptions = new QueryOptions();

				queryOptions.Filter = GetFilterByNestedItems(item, string.Empty, "and");

				queryOptions.Expand = GetExpandForItem(item, metadata);

				queryOptions.Select = new List<string>();

				if (item.HasAttribute("order_by"))
				{
					queryOptions.OrderBy = item.GetAttribute("order_by");
				}

				if (item.HasAttribute("orderBy"))
				{
					queryOptions.OrderBy = item.GetAttribute("orderBy");
				}

				if (item.HasAttribute("pagesize"))
				{
					queryOptions.Top = int.Parse(item.GetAttribute("pagesize"), CultureInfo.InvariantCulture);
				}
				else
				{
					queryOptions.Top = 0;
				}

				if (item.HasAttribute("page") && item.HasAttribute("pagesize"))
				{
					queryOptions.Skip = (int.Parse(item.GetAttribute("page"), CultureInfo.InvariantCulture) - 1) * queryOptions.Top;

					// http://www.odata.org/documentation/odata-version-3-0/odata-version-3-0-core-protocol/#thequeryoptionsortskiptop
					// prohibits negative $skip values.
					if (queryOptions.Skip < 0)
						queryOptions.Skip = 0;
				}
				else
				{
					queryOptions.Skip = 0;
				}

				if (item.HasAttribute("select"))
				{
					// Select entries are merged in after the expands so they can combine with
					// expands of the same name.
					var selectOptions = new QueryOptions(item.GetAttribute("type"), item.GetAttribute("select"), metadata);
					queryOptions.MergeSelectAndExpand(selectOptions);
				}

				return queryOptions;
			}

			/// <summary>
			/// Union drops duplicate select names. An expand key present on both sides is merged
			/// recursively, and a new key is copied over.
			/// </summary>
			private void MergeSelectAndExpand(IQueryOptions queryOptions)
			{
				Select = Select.Union(queryOptions.Select);

				foreach (var relationshipName in queryOptions.Expand)
				{
					if (Expand.ContainsKey(relationshipName.Key))
					{
						((QueryOptions)Expand[relationshipName.Key]).MergeSelectAndExpand(relationshipName.Value);
					}
					else
					{
						Expand.Add(relationshipName);
					}
				}
			}

			/// <summary>
			/// Splits at commas outside parentheses only. For example, "name,owned_by_id(name,id),
			/// state" gives "name", "owned_by_id(name,id)" and "state", each trimmed. An empty
			/// input gives one empty entry. The balance check runs only after the whole string has
			/// been scanned.
			/// </summary>
			private static IEnumerable<string> SplitSelectCondition(string selectCondition)
			{
				var result = new List<string>();

				// Note: count of nested expand brackets
				var nestedCounter = 0;

				// Note: Start of splitted substring
				var splitPositionStart = 0;

				string currentSubString;

				for (int i = 0; i < selectCondition.Length; i++)
				{
					char ch = selectCondition[i];

					if (ch == '(') nestedCounter++;
					else if (ch == ')') nestedCounter--;
					else if (ch == ',')
					{
						if (nestedCounter == 0)
						{
							currentSubString = selectCondition.Substring(splitPositionStart, i - splitPositionStart);
							result.Add(currentSubString.Trim());

							splitPositionStart = i + 1;
						}
					}
				}

				currentSubString = selectCondition.Substring(splitPositionStart, selectCondition.Length - splitPositionStart);

				result.Add(currentSubString.Trim());

				if (nestedCounter != 0)
				{
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid select statement near \"{0}\"", selectCondition));
				}

				return result;
			}
			
			/// <summary>
			/// Escapes the name of relationship type for use in OData $filter.
			/// The content inside [square brackets] should be escaped at first. More info: http://tools.ietf.org/html/rfc3986#section-2.1 , sec.3.4
			/// </summary>
			private static string EscapeRelTypeName(string relTypeName)
			{
				// Note: 'where' conditions require escaping of square brackets in relationship type names
				if (relTypeName.IndexOf(' ') != -1)
				{
					// For example, "Part BOM" becomes "[Part BOM]"; names without a space are
					// returned unchanged.
					return string.Format(CultureInfo.InvariantCulture, "[{0}]", relTypeName);
				}

				return relTypeName;
			}

			/// <summary>
			/// Turns child elements into an OData filter joined by logicExpression.
			/// parentFilterPath prefixes property names for nested items, so
			/// &lt;owned_by_id&gt;&lt;Item&gt;&lt;name&gt;X&lt;/name&gt;&lt;/Item&gt;&lt;/owned_by_id&gt;
			/// gives "owned_by_id/name eq 'X'". Children marked isCriteria="0" are left to
			/// GetExpandForItem.
			/// </summary>
			private static string GetFilterByNestedItems(XmlElement item, string parentFilterPath, string logicExpression = "and")
			{
				var filter = string.Empty;

				foreach (XmlElement itemChild in item.ChildNodes)
				{
					string propName;
					if (string.IsNullOrWhiteSpace(parentFilterPath))
					{
						propName = itemChild.LocalName;
					}
					else
					{
						propName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", parentFilterPath, itemChild.LocalName);
					}

					string nestedFilter;
					
					if (itemChild.Name.Equals("and", StringComparison.OrdinalIgnoreCase))
					{
						// and/or/not group their children in parentheses but keep the parent path,
						// since they are not properties themselves.
						nestedFilter = string.Format(CultureInfo.InvariantCulture, "({0})", GetFilterByNestedItems(itemChild, parentFilterPath, "and"));
					}
					else if (itemChild.Name.Equals("or", StringComparison.OrdinalIgnoreCase))
					{
						nestedFilter = string.Format(CultureInfo.InvariantCulture, "({0})", GetFilterByNestedItems(itemChild, parentFilterPath, "or"));
					}
					else if (itemChild.Name.Equals("not", StringComparison.OrdinalIgnoreCase))
					{
						nestedFilter = string.Format(CultureInfo.InvariantCulture, "not ({0})", GetFilterByNestedItems(itemChild, parentFilterPath, "and"));
					}
					else
					{
						if (itemChild.Name == "Relationships")
						{
							foreach (XmlElement relationshipItem in itemChild.SelectNodes("Item"))
							{
								if (!string.Equals(relationshipItem.GetAttribute("isCriteria"), "0", StringComparison.Ordinal))
								{
									string relationPropName;
									
									if (string.IsNullOrWhiteSpace(parentFilterPath))
									{
										relationPropName = EscapeRelTypeName(relationshipItem.GetAttribute("type"));
									}
									else
									{
										relationPropName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", parentFilterPath, EscapeRelTypeName(relationshipItem.GetAttribute("type")));
									}

									// Each relationship item marked for criteria becomes a filter
									// rooted at its escaped type name, e.g. "[Part BOM]/quantity
									// eq '2'". It is joined here because the continue below skips
									// the common join.
									nestedFilter = GetFilterByNestedItems(relationshipItem, relationPropName, "and");
									filter = String.Join(" " + logicExpression + " ", new string[] { filter, nestedFilter }.Where(x => !string.IsNullOrEmpty(x)));
								}
							}

							continue;
						}
						if (itemChild["Item"] != null && itemChild["Item"].GetAttribute("isCriteria") != "0")
						{
							nestedFilter = GetFilterByNestedItems(itemChild["Item"], propName, "and");
						}
						else if (itemChild["Item"] != null && itemChild["Item"].GetAttribute("isCriteria") == "0")
						{
							// Skip nested item for filter transform
							continue;
						}
						else
						{
							nestedFilter = GetFilterExpressionByElementCondition(propName, itemChild.InnerText, itemChild.GetAttribute("condition"));
						}
					}

					// Empty sub-filters are skipped so that no dangling "and"/"or" is produced.
					if (string.IsNullOrWhiteSpace(filter))
					{
						filter = nestedFilter;
					}
					else if (!string.IsNullOrWhiteSpace(nestedFilter))
					{
						filter = filter + " " + logicExpression + " " + nestedFilter;
					}
				}

				return filter;
			}

			/// <summary>
			/// Maps an AML condition to an OData expression, defaulting to eq. like with % at both
			/// ends gives contains, with a leading % gives endswith, and with a trailing % gives
			/// startswith. Any other like, e.g. "A%B", throws. Every other condition is used
			/// verbatim as the operator with the value quoted as a string, e.g. condition "gt" on
			/// cost "5" gives "cost gt '5'".
			/// </summary>
			private static string GetFilterExpressionByElementCondition(string propName, string propValue, string condition)
			{
				if (string.IsNullOrWhiteSpace(condition))
				{
					condition = "eq";
				}

				string resultFilter;
				if (condition == "like" && propValue.StartsWith("%",StringComparison.Ordinal) && propValue.EndsWith("%",StringComparison.Ordinal))
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "contains({0}, '{1}')", propName, EscapeFilterPropertyValue(propValue.Substring(1, propValue.Length - 2)));
				}
				else if (condition == "like" && propValue.StartsWith("%",StringComparison.Ordinal))
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "endswith({0}, '{1}')", propName, EscapeFilterPropertyValue(propValue.Substring(1)));
				}
				else if (condition == "like" && propValue.EndsWith("%",StringComparison.Ordinal))
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "startswith({0}, '{1}')", propName, EscapeFilterPropertyValue(propValue.Substring(0, propValue.Length - 1)));
				}
				else if (condition == "like")
				{
					throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Condition like for property '{0}' is not implemented", propValue));
				}
				else if (condition == "is null") // OData defines null only
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "{0} eq null", propName);
				}
				else if (condition == "is not null") // OData defines null only
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "{0} ne null", propName);
				}
				else
				{
					resultFilter = string.Format(CultureInfo.InvariantCulture, "{0} {1} '{2}'", propName, condition, EscapeFilterPropertyValue(propValue));
				}

				return resultFilter;
			}

			/// <summary>
			/// Only items marked isCriteria="0" are expanded, each with its own parsed options.
			/// Relationship items are keyed by type, and a repeated type overwrites. Property items
			/// are keyed by element name through Add, which throws on a repeated name.
			/// </summary>
			private static IDictionary<string, IQueryOptions> GetExpandForItem(XmlNode item, IODataMetadata metadata)
			{
				var result = new Dictionary<string, IQueryOptions>();
				
				foreach (XmlNode itemChild in item.ChildNodes)
				{
					if (itemChild.Name == "Relationships")
					{
						// When item has property Relationships all related item are processed here
						foreach (XmlElement relationshipItem in itemChild.SelectNodes("./Item[@isCriteria='0']"))
						{
							result[relationshipItem.GetAttribute("type")] = ParseFromXmlItem(relationshipItem, metadata);
						}

						continue;
					}

					// When property has one associated item
					if (itemChild["Item"] != null && itemChild["Item"].GetAttribute("isCriteria") == "0")
					{
						result.Add(itemChild.Name, ParseFromXmlItem(itemChild["Item"], metadata));
					}
				}
				
				return result;
			}

			/// <summary>
			/// Expand entries with content are written as key(options) with nested options
			/// separated by ";"; entries without content are written as the bare key. Parts appear
			/// in the order expand, select, filter, orderby, top, skip, and empty ones are left
			/// out. Example: "$expand=owned_by_id($select=name)&amp;$filter=state eq
			/// 'Released'&amp;$top=10".
			/// </summary>
			public string ToString(string separator)
			{
				var expand = string.Join(",", Expand.Select(x => x.Value.HasContent ? string.Format(CultureInfo.InvariantCulture, "{0}({1})", x.Key, x.Value.ToString(";")) : x.Key));
				expand = string.IsNullOrWhiteSpace(expand) ? string.Empty : "$expand=" + expand;

				var filter = string.IsNullOrWhiteSpace(Filter) ? string.Empty : "$filter=" + Filter;
				var select = Select.Any() ? "$select=" + string.Join(",", Select) : string.Empty;
				var orderby = string.IsNullOrWhiteSpace(OrderBy) ? string.Empty : "$orderby=" + OrderBy;
				// Null and zero Top or Skip both produce nothing, because the lifted comparison
				// with null is false.
				var top = Top > 0 ? "$top=" + Top.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
				var skip = Skip > 0 ? "$skip=" + Skip.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

				return string.Join(separator, new string[] { expand, select, filter, orderby, top, skip }.Where(x => !string.IsNullOrWhiteSpace(x)));
			}

			public override string ToString()
			{
				return ToString("&");
			}

			public bool HasContent
			{
				// Top and Skip are not counted, so an expand entry whose options hold only paging
				// is written as its bare name.
				get { return !string.IsNullOrEmpty(Filter) || Expand.Count > 0 || Select.Any() || !string.IsNullOrEmpty(OrderBy); }
			}

			private static string EscapeFilterPropertyValue(string value)
			{
				// Doubles single quotes for an OData string literal, e.g. O'Brien becomes
				// O''Brien.
				return value.Replace("'", "''");
			}

			public IDictionary<string, IQueryOptions> Expand { get; private set; }
			public IEnumerable<string> Select { get; private set; }
			public string Filter { get; private set; }
			public string OrderBy { get; private set; }
			public int? Top { get; private set; }
			public int? Skip { get; private set; }
		}

		/// <summary>
		/// Read-only view that nested expand entries are stored and rendered through.
		/// </summary>
		internal interface IQueryOptions
		{
			IDictionary<string, IQueryOptions> Expand { get; }
			IEnumerable<string> Select { get; }
			string Filter { get; }
			string ToString(string separator);
			string OrderBy { get; }
			bool HasContent { get; }
		}

		#endregion
	}
}
