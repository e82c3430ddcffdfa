// Stand-in for the enterprise search cluster (a Solr index of items, fed by the search agent, reached
// over HTTP), which can't be had here. It keeps its cores in memory and serves the handlers the
// search client sends to: "select" (query text, filter queries, paging, facet counts, highlighting)
// answered in Solr's XML response form, "fileprocessors" and "reindex". Documents come in only
// through AddDocument, the agent's side; a core nothing was added to answers with no results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Aras.ES.Common.SAL
{
    public sealed class InProcessSearchService : IWebService
    {
        private static readonly Dictionary<string, List<Dictionary<string, string[]>>> Cores = new Dictionary<string, List<Dictionary<string, string[]>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex FilterRegex = new Regex(@"^(?<field>[^:\s]+):\((?<terms>.*)\)$", RegexOptions.Singleline);
        private static readonly Regex TermRegex = new Regex(@"(?<neg>-)?""(?<value>(?:[^""\\]|\\.)*)""");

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
                    return new XElement("response", Header(), new XElement("arr", new XAttribute("name", "processors"))).ToString();
                case "reindex":
                    return new XElement("response", Header(), new XElement("lst", new XAttribute("name", "status"),
                        new XElement("int", new XAttribute("name", "documents"), docs.Count))).ToString();
                default:
                    return new XElement("response", new XElement("lst", new XAttribute("name", "error"),
                        new XElement("str", new XAttribute("name", "msg"), "Unknown handler: " + handler))).ToString();
            }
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
                foreach (KeyValuePair<string, string[]> field in doc.Where(f => fieldList == null || fieldList.Contains(f.Key)))
                {
                    docElement.Add(field.Value.Length == 1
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
