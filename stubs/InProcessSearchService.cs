// Stand-in for the enterprise search cluster (a Solr index of items, reached over HTTP) and for the
// indexing agent that feeds it, which can't be had here. It keeps its cores in memory and serves the
// handlers the search client sends to: "select" (query text, filter queries, paging, facet counts,
// highlighting) answered in Solr's XML response form, "fileprocessors" (the text extraction it does
// for files) and "reindex". A reindex of a queue does the agent's work: it reads the indexed
// configuration from the server, fetches the next page of items to index through the server's
// ES_FetchItemsToIndex method, gets those items (the children of a page's roots through
// ES_GetIndexedsHandler, each child's roots through ES_GetRootsHandler), adds them to the index and
// marks them indexed (ES_SetIndexedHandler). The agent reaches the server through AgentConnection
// (set at start from the settings) or the connection it is made with. It does not read item
// permissions: what it indexes every user may discover (group "0", which the queue core records for
// identity "0").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aras.ES.Configurations;
using Aras.IOM;

namespace Aras.ES.Common.SAL
{
    public sealed class InProcessSearchService : IWebService
    {
        private static readonly Dictionary<string, List<Dictionary<string, string[]>>> Cores = new Dictionary<string, List<Dictionary<string, string[]>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex FilterRegex = new Regex(@"^(?<field>[^:\s]+):\((?<terms>.*)\)$", RegexOptions.Singleline);
        private static readonly Regex TermRegex = new Regex(@"(?<neg>-)?""(?<value>(?:[^""\\]|\\.)*)""");
        private static readonly Regex TagRegex = new Regex("<[^>]*>");

        /// <summary>
        /// Fields that hold a list of values: they always come back as arrays.
        /// </summary>
        private static readonly HashSet<string> MultiValuedFields = new HashSet<string>(StringComparer.Ordinal) { "aes_root_ids", "aes_root_types", "aes_can_disc", "ai_d_is_users" };

        /// <summary>
        /// The file processors: text is extracted from files of these extensions; markup has its tags removed.
        /// </summary>
        private static readonly Dictionary<string, bool> FileProcessors = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["TXT"] = false, ["CSV"] = false, ["XML"] = true, ["HTML"] = true, ["HTM"] = true,
        };

        private readonly IServerConnection server;

        public InProcessSearchService()
        {
        }

        /// <summary>
        /// An agent that reaches the server through the given connection.
        /// </summary>
        public InProcessSearchService(IServerConnection server)
        {
            this.server = server;
        }

        /// <summary>
        /// Opens the indexing agent's connection to the server; the start sets it from the settings.
        /// </summary>
        public static Func<IServerConnection> AgentConnection { get; set; }

        /// <summary>
        /// Indexes one document (field name to values) into the core at coreUrl.
        /// </summary>
        public static void AddDocument(Uri coreUrl, IDictionary<string, string[]> fields)
        {
            lock (Cores)
            {
                GetCore(coreUrl.ToString()).Add(new Dictionary<string, string[]>(fields, StringComparer.Ordinal));
            }
        }

        public string Send(Uri handlerUrl, string cryptoPassword, IList<KeyValuePair<string, string>> parameters)
        {
            string url = handlerUrl.ToString();
            int slash = url.LastIndexOf('/');
            string handler = url.Substring(slash + 1);
            List<Dictionary<string, string[]>> docs;
            lock (Cores)
            {
                docs = GetCore(url.Substring(0, slash)).ToList();
            }
            switch (handler)
            {
                case "select":
                    return Select(docs, parameters).ToString(SaveOptions.DisableFormatting);
                case "fileprocessors":
                    return new XElement("response", Header(), new XElement("arr", new XAttribute("name", "processors"),
                        FileProcessors.Keys.Select(x => new XElement("str", x)))).ToString();
                case "reindex":
                    return Reindex(url.Substring(0, slash), docs.Count, parameters).ToString();
                default:
                    return Error("Unknown handler: " + handler).ToString();
            }
        }

        private static XElement Error(string message)
        {
            return new XElement("response", new XElement("lst", new XAttribute("name", "error"),
                new XElement("str", new XAttribute("name", "msg"), message)));
        }

        /// <summary>
        /// The indexing agent's work for a queue action: the next page of the root queue (the items of
        /// each root type) or of the children queue (the indexed children and files of the roots the
        /// page names). GetIndexingStatus tells how many documents the core holds.
        /// </summary>
        private XElement Reindex(string coreUrl, int documents, IList<KeyValuePair<string, string>> parameters)
        {
            string action = parameters.LastOrDefault(x => x.Key == "action").Value;
            if (action == "GetIndexingStatus")
            {
                return new XElement("response", Header(), new XElement("lst", new XAttribute("name", "status"),
                    new XElement("int", new XAttribute("name", "documents"), documents)));
            }
            if (action != "IndexCurrentRootQueue" && action != "IndexCurrentChildrenQueue")
            {
                return Error("Unknown reindex action: " + action);
            }
            IServerConnection connection = server ?? AgentConnection?.Invoke();
            if (connection == null)
            {
                return Error("The indexing agent has no connection to the server.");
            }

            var innovator = new Innovator(connection);
            var configuration = new Configuration(innovator);
            Item configurations = innovator.newItem("ES_IndexedConfiguration", "get");
            configurations.setAttribute("select", "root_type");
            configurations.createRelationship("ES_IndexedConfigurationType", "get").setAttribute("select", "related_id(indexed_type)");
            configurations.createRelationship("ES_IndexedFile", "get").setAttribute("select", "id");
            configurations = configurations.apply();
            if (configurations.isError())
            {
                return configurations.isEmpty() ? new XElement("response", Header()) : Error(configurations.getErrorString());
            }

            for (int i = 0; i < configurations.getItemCount(); i++)
            {
                Item rootConfiguration = configurations.getItemByIndex(i);
                string rootType = rootConfiguration.getPropertyAttribute("root_type", "name", string.Empty);
                Item page = innovator.newItem(rootType, "ES_FetchItemsToIndex");
                page.setAttribute("page", "1");
                page.setAttribute("pagesize", parameters.LastOrDefault(x => x.Key == "page_size").Value ?? "1");
                page = page.apply();
                if (page.isError())
                {
                    return Error(page.getErrorString());
                }

                List<string> rootIds = Enumerable.Range(0, page.getItemCount()).Select(j => page.getItemByIndex(j).getID()).Distinct().ToList();
                if (rootIds.Count == 0)
                {
                    continue;
                }

                string error;
                if (action == "IndexCurrentRootQueue")
                {
                    error = Index(innovator, configuration, coreUrl, rootType, rootIds.ToDictionary(id => id, id => new List<string> { id }), rootType);
                }
                else
                {
                    Item childTypes = rootConfiguration.getItemsByXPath("Relationships/Item[@type='ES_IndexedConfigurationType']/related_id/Item/indexed_type/Item");
                    List<string> childTypeNames = Enumerable.Range(0, childTypes.getItemCount()).Select(j => childTypes.getItemByIndex(j).getProperty("name", string.Empty))
                        .Concat(rootConfiguration.getItemsByXPath("Relationships/Item[@type='ES_IndexedFile']").getItemCount() > 0 ? new[] { "File" } : new string[0])
                        .Where(x => x != rootType).Distinct().ToList();
                    error = childTypeNames.Select(childType => IndexChildren(innovator, configuration, coreUrl, rootType, childType, rootIds)).FirstOrDefault(x => x != null);
                }
                if (error != null)
                {
                    return Error(error);
                }
            }
            return new XElement("response", Header());
        }

        /// <summary>
        /// Indexes the items of the child type that the roots link to, each with all the roots that
        /// link it (ES_GetRootsHandler), not only the roots of this page.
        /// </summary>
        private static string IndexChildren(Innovator innovator, Configuration configuration, string coreUrl, string rootType, string childType, List<string> rootIds)
        {
            Item linked = innovator.applyMethod("ES_GetIndexedsHandler", "<rootType>" + SecurityElement.Escape(rootType) + "</rootType><indexedType>"
                + SecurityElement.Escape(childType) + "</indexedType><idlist>" + SecurityElement.Escape(string.Join(",", rootIds)) + "</idlist>");
            if (linked.isError())
            {
                return linked.isEmpty() ? null : linked.getErrorString();
            }

            var childIds = new List<string>();
            for (int i = 0; i < linked.getItemCount(); i++)
            {
                childIds.AddRange(linked.getItemByIndex(i).node.SelectNodes("indexed").Cast<System.Xml.XmlElement>().Select(x => x.InnerText));
            }
            if (childIds.Count == 0)
            {
                return null;
            }

            Item roots = innovator.applyMethod("ES_GetRootsHandler", "<rootType>" + SecurityElement.Escape(rootType) + "</rootType><indexedType>"
                + SecurityElement.Escape(childType) + "</indexedType><idlist>" + SecurityElement.Escape(string.Join(",", childIds.Distinct())) + "</idlist>");
            if (roots.isError())
            {
                return roots.getErrorString();
            }
            var rootIdsById = new Dictionary<string, List<string>>();
            for (int i = 0; i < roots.getItemCount(); i++)
            {
                Item child = roots.getItemByIndex(i);
                rootIdsById[child.getID()] = child.node.SelectNodes("root").Cast<System.Xml.XmlElement>().Select(x => x.InnerText).ToList();
            }
            return Index(innovator, configuration, coreUrl, childType, rootIdsById, rootType);
        }

        /// <summary>
        /// Gets each item of the type by its id, adds its document (the item's indexed properties, under
        /// the field names the search reads, and the text of a file) with the roots given for it, and
        /// marks the items indexed.
        /// </summary>
        private static string Index(Innovator innovator, Configuration configuration, string coreUrl, string type, Dictionary<string, List<string>> rootIdsById, string rootType)
        {
            IndexedType indexedType = configuration.IndexedTypes.Find(x => x.Name == type);
            if (indexedType == null)
            {
                return "The type " + type + " is not indexed.";
            }

            foreach (KeyValuePair<string, List<string>> entry in rootIdsById)
            {
                Item item = innovator.newItem(type, "get");
                item.setID(entry.Key);
                item = item.apply();
                if (item.isError())
                {
                    return item.getErrorString();
                }

                var fields = new Dictionary<string, string[]>(StringComparer.Ordinal)
                {
                    ["id"] = new[] { entry.Key },
                    ["aes_doc_type"] = new[] { type },
                    ["aes_root"] = new[] { type == rootType ? "true" : "false" },
                    ["aes_root_ids"] = entry.Value.Distinct().ToArray(),
                    ["aes_root_types"] = new[] { rootType },
                    ["aes_can_disc"] = new[] { "0" },
                };
                foreach (IndexedProperty property in indexedType.IndexedProperties)
                {
                    AddField(fields, item, property);
                }
                string text = type == "File" ? ExtractText(innovator.getConnection(), item) : null;
                if (text != null)
                {
                    fields["content"] = new[] { text };
                }

                lock (Cores)
                {
                    List<Dictionary<string, string[]>> core = GetCore(coreUrl);
                    core.RemoveAll(doc => doc["id"][0] == entry.Key);
                    core.Add(fields);
                    List<Dictionary<string, string[]>> queue = GetCore(coreUrl + "_QUEUE");
                    if (!queue.Exists(doc => doc["id"][0] == "UserGroupRecord0"))
                    {
                        queue.Add(new Dictionary<string, string[]>
                        {
                            ["id"] = new[] { "UserGroupRecord0" },
                            ["ai_d_s_queue_type"] = new[] { "UserGroupRecord" },
                            ["ai_d_is_users"] = new[] { "0" },
                            ["ai_d_i_code"] = new[] { "0" },
                        });
                    }
                }
            }

            Item indexedOn = innovator.newItem(type, "ES_SetIndexedHandler");
            indexedOn.setAttribute("idlist", string.Join(",", rootIdsById.Keys));
            indexedOn.setProperty("is_indexed", "1");
            indexedOn = indexedOn.apply();
            return indexedOn.isError() && !indexedOn.isEmpty() ? indexedOn.getErrorString() : null;
        }

        /// <summary>
        /// A property's value goes to its search field and, when it is also faceted, to its exact field;
        /// a date also gives its year; an item's "_keyed_name" property takes the item's keyed name.
        /// </summary>
        private static void AddField(Dictionary<string, string[]> fields, Item item, IndexedProperty property)
        {
            string name = property.Name;
            string value = item.getProperty(name, null);
            if (value == null && name.EndsWith("_keyed_name", StringComparison.Ordinal))
            {
                value = item.getPropertyAttribute(name.Substring(0, name.Length - "_keyed_name".Length), "keyed_name", null);
            }
            if (string.IsNullOrEmpty(value) || name == "id" || name.StartsWith("aes_", StringComparison.Ordinal))
            {
                return;
            }

            fields[Utils.MapFieldName(name, property.DataType, property.IsSearch)] = new[] { value };
            if (Utils.IsDuplicatedFieldNeeded(property.DataType, property.IsFacet, property.IsSearch))
            {
                fields[Utils.MapFieldName(name, property.DataType)] = new[] { value };
            }
            if (property.DataType == "date" && value.Length >= 4)
            {
                fields[Utils.FormYearFieldName(name)] = new[] { value.Substring(0, 4) };
            }
        }

        /// <summary>
        /// The text of a file that a processor reads (by its extension), from the file's vault.
        /// </summary>
        private static string ExtractText(IServerConnection connection, Item file)
        {
            string extension = Path.GetExtension(file.getProperty("filename", string.Empty)).TrimStart('.');
            if (!FileProcessors.TryGetValue(extension, out bool isMarkup) || !(connection is ServerConnectionBase vaultConnection))
            {
                return null;
            }

            using (var reader = new StreamReader(vaultConnection.GetFileStream(file)))
            {
                string text = reader.ReadToEnd();
                return isMarkup ? WebUtility.HtmlDecode(TagRegex.Replace(text, " ")) : text;
            }
        }

        /// <summary>
        /// The file text and the exact copy of a searched field are indexed, not stored: they don't
        /// come back in results.
        /// </summary>
        private static bool IsStored(Dictionary<string, string[]> doc, string field)
        {
            return field != "content"
                && !(field.StartsWith("ai_d_", StringComparison.Ordinal) && doc.ContainsKey("ai_t_s_" + field.Substring(field.IndexOf('_', 5) + 1)));
        }

        private static List<Dictionary<string, string[]>> GetCore(string coreUrl)
        {
            coreUrl = coreUrl.TrimEnd('/');
            if (!Cores.TryGetValue(coreUrl, out List<Dictionary<string, string[]>> core))
            {
                core = new List<Dictionary<string, string[]>>();
                Cores.Add(coreUrl, core);
            }
            return core;
        }

        private static XElement Header()
        {
            return new XElement("lst", new XAttribute("name", "responseHeader"), new XElement("int", new XAttribute("name", "status"), 0));
        }

        private static XElement Select(List<Dictionary<string, string[]>> docs, IList<KeyValuePair<string, string>> parameters)
        {
            string Get(string name, string defaultValue) => parameters.LastOrDefault(x => x.Key == name).Value ?? defaultValue;
            string[] queryTerms = Terms(Get("q", "*"));
            List<Dictionary<string, string[]>> found = docs
                .Where(doc => queryTerms.All(term => doc.Values.Any(values => values.Any(v => v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))))
                .Where(doc => parameters.Where(x => x.Key == "fq").All(x => Matches(doc, x.Value)))
                .ToList();
            int start = int.Parse(Get("start", "0"), CultureInfo.InvariantCulture);
            int rows = int.Parse(Get("rows", "10"), CultureInfo.InvariantCulture);
            string[] fieldList = Get("fl", null)?.Split(',').Select(x => x.Trim()).ToArray();
            List<Dictionary<string, string[]>> page = found.Skip(start).Take(rows).ToList();

            var result = new XElement("result", new XAttribute("name", "response"), new XAttribute("numFound", found.Count), new XAttribute("start", start));
            foreach (Dictionary<string, string[]> doc in page)
            {
                var docElement = new XElement("doc");
                foreach (KeyValuePair<string, string[]> field in doc.Where(f => (fieldList == null || fieldList.Contains(f.Key)) && IsStored(doc, f.Key)))
                {
                    docElement.Add(field.Value.Length == 1 && !MultiValuedFields.Contains(field.Key)
                        ? new XElement("str", new XAttribute("name", field.Key), field.Value[0])
                        : new XElement("arr", new XAttribute("name", field.Key), field.Value.Select(v => new XElement("str", v))));
                }
                result.Add(docElement);
            }
            var response = new XElement("response", Header(), result);

            if (Get("facet", "false") == "true")
            {
                var facetFields = new XElement("lst", new XAttribute("name", "facet_fields"));
                foreach (string field in parameters.Where(x => x.Key == "facet.field" || x.Key == "facet.pivot").Select(x => x.Value).Distinct())
                {
                    string[] terms = Get("f." + field + ".facet.terms", null)?.Split(',');
                    int limit = int.Parse(Get("f." + field + ".facet.limit", "-1"), CultureInfo.InvariantCulture);
                    var counts = new XElement("lst", new XAttribute("name", field));
                    foreach (var group in found.SelectMany(doc => doc.TryGetValue(field, out string[] values) ? values.Distinct() : new string[0])
                        .Where(v => terms == null || terms.Contains(v)).GroupBy(v => v).OrderByDescending(g => g.Count())
                        .Take(limit < 0 ? int.MaxValue : limit))
                    {
                        counts.Add(new XElement("int", new XAttribute("name", group.Key), group.Count()));
                    }
                    if (Get("f." + field + ".facet.missing", "false") == "true")
                    {
                        counts.Add(new XElement("int", found.Count(doc => !doc.ContainsKey(field))));
                    }
                    facetFields.Add(counts);
                }
                response.Add(new XElement("lst", new XAttribute("name", "facet_counts"), facetFields));
            }

            string[] highlightTerms = Get("hl", "false") == "true" ? Terms(Get("hl.q", string.Empty)) : new string[0];
            if (highlightTerms.Length > 0)
            {
                var highlighting = new XElement("lst", new XAttribute("name", "highlighting"));
                foreach (Dictionary<string, string[]> doc in page)
                {
                    var docHighlights = new XElement("lst", new XAttribute("name", doc.TryGetValue("id", out string[] id) ? id[0] : string.Empty));
                    foreach (KeyValuePair<string, string[]> field in doc.Where(f => f.Key != "id"))
                    {
                        string[] fragments = field.Value.Where(v => highlightTerms.Any(t => v.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0))
                            .Select(v => highlightTerms.Aggregate(v, (text, t) => Regex.Replace(text, Regex.Escape(t), m => "<em>" + m.Value + "</em>", RegexOptions.IgnoreCase)))
                            .ToArray();
                        if (fragments.Length > 0)
                        {
                            docHighlights.Add(new XElement("arr", new XAttribute("name", field.Key), fragments.Select(f => new XElement("str", f))));
                        }
                    }
                    highlighting.Add(docHighlights);
                }
                response.Add(highlighting);
            }
            return response;
        }

        private static string[] Terms(string query)
        {
            return query == "*" ? new string[0] : query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A filter "field:[* TO *]" asks for the field; "field:("a" OR -"b")" for any positive
        /// value (when there is one) and none of the negative ones.
        /// </summary>
        private static bool Matches(Dictionary<string, string[]> doc, string filter)
        {
            if (filter.EndsWith(":[* TO *]", StringComparison.Ordinal))
            {
                return doc.ContainsKey(filter.Substring(0, filter.Length - 9));
            }
            Match match = FilterRegex.Match(filter);
            if (!match.Success)
            {
                throw new InvalidOperationException("Cannot parse the filter query: " + filter);
            }
            doc.TryGetValue(match.Groups["field"].Value, out string[] values);
            values = values ?? new string[0];
            var terms = TermRegex.Matches(match.Groups["terms"].Value).Cast<Match>()
                .Select(m => new { Negative = m.Groups["neg"].Success, Value = Regex.Unescape(m.Groups["value"].Value) }).ToList();
            var positive = terms.Where(t => !t.Negative).Select(t => t.Value).ToList();
            return (positive.Count == 0 || values.Any(positive.Contains))
                && !terms.Where(t => t.Negative).Any(t => values.Contains(t.Value));
        }
    }
}
