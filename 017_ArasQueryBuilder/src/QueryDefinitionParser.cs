/*
 * Turns the XML of a qry_QueryDefinition item into linked QueryItem and QueryReference objects
 * whose conditions are expression trees. Parse finds the definition element and hands it to a new
 * Context, which holds all the state of one call, so each parse starts empty. Context.Parse works
 * in a fixed order. It first registers query items by ref_id, then links the references and picks
 * the root, then builds an XML tree of the query items. Only after that does it parse conditions,
 * because query_items_xpath is evaluated against that tree. Each property named in a condition is
 * checked against the list the properties provider returns for its query item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.QueryBuilder.DataModel;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// Reads a qry_QueryDefinition item (its qry_QueryItem, qry_QueryItemSelectProperty and
    /// qry_QueryReference relationships) into a <see cref="QueryDefinition"/>, parsing the filter_xml
    /// of each query item and reference into an <see cref="Expression"/>.
    /// </summary>
    /// <remarks>
    /// A filter_xml holds one &lt;condition&gt; element with at most one expression:
    /// and, or (two or more operands), not (one), eq, ne, gt, ge, lt, le, like (two values),
    /// in (a value and the values to look in), null, exists (one value), true, false and
    /// method (attribute name, its values are the arguments). Values are constant (its text),
    /// property, count, any, all (attribute name, optional query_items_xpath) and variable
    /// (attribute name). A property belongs to the query item whose condition holds it (to the
    /// child query item for a reference) unless query_items_xpath selects another one in the
    /// tree of query items, where each query item is an Item element (attributes alias, ref_id,
    /// type) holding the Item elements of its child query items.
    /// Errors in the definition or a condition throw <see cref="ArgumentException"/> or
    /// <see cref="NotSupportedException"/>.
    /// </remarks>
    public class QueryDefinitionParser
    {
        /// <summary>
        /// Supplies the properties a query item may use in conditions; it is asked once per query
        /// item per parse and the answers are cached in the Context.
        /// </summary>
        private readonly IPropertiesProvider _propertiesProvider;

        public QueryDefinitionParser(IPropertiesProvider propertiesProvider)
        {
            // A null provider is refused here, so ParseProperty can call it without a check.
            _propertiesProvider = propertiesProvider ?? throw new ArgumentNullException(nameof(propertiesProvider));
        }

        /// <summary>
        /// Whether query_items_xpath is followed in the conditions of query items; when it is not,
        /// a property there belongs to the query item itself. In the conditions of references it is
        /// always followed.
        /// </summary>
        public bool EnableQueryItemsXPathOnQueryItemProcessing { get; set; }

        /// <summary>
        /// The item may be the definition itself or any item whose node or dom holds one. When its
        /// node is missing or of another type, the first Item element of type qry_QueryDefinition
        /// in the document, in document order, is used.
        /// </summary>
        public QueryDefinition Parse(Aras.IOM.Item queryDefinitionItem)
        {
            if (queryDefinitionItem == null)
            {
                throw new ArgumentNullException(nameof(queryDefinitionItem));
            }

            var node = queryDefinitionItem.node;
            if (node == null || node.GetAttribute("type") != "qry_QueryDefinition")
            {
                node = (queryDefinitionItem.node?.OwnerDocument ?? queryDefinitionItem.dom)?
                    .SelectSingleNode("//Item[@type='qry_QueryDefinition']") as XmlElement;
            }

            // Reached when neither the node nor its document holds a definition, including when
            // the item has neither node nor dom.
            if (node == null)
            {
                throw new ArgumentException("The item is not a qry_QueryDefinition.", nameof(queryDefinitionItem));
            }

            return new Context(this, node).Parse();
        }

        /// <summary>
        /// Holds the state of one Parse call. The dictionaries below are filled by Parse and
        /// BuildTree and read while conditions are parsed. A second Parse on the same Context would
        /// find every ref_id already registered and throw.
        /// </summary>
        private sealed class Context
        {
            private readonly QueryDefinitionParser _parser;
            private readonly XmlElement _definition;
            /// <summary>
            /// Query items by ref_id, compared case-sensitively; filled before any reference is
            /// read, because references look up both of their ends here.
            /// </summary>
            private readonly Dictionary<string, QueryItem> _queryItemsByRefId = new Dictionary<string, QueryItem>(StringComparer.Ordinal);
            /// <summary>
            /// The first tree element built for each query item; an item reached along two paths
            /// has two elements, and SelectQueryItem starts from this one.
            /// </summary>
            private readonly Dictionary<QueryItem, XmlElement> _treeNodes = new Dictionary<QueryItem, XmlElement>();
            /// <summary>
            /// Maps every tree element back to its query item, so an element selected by XPath can
            /// be turned into a QueryItem.
            /// </summary>
            private readonly Dictionary<XmlElement, QueryItem> _treeQueryItems = new Dictionary<XmlElement, QueryItem>();
            private readonly Dictionary<QueryItem, IReadOnlyCollection<QueryItemPropertyModel>> _availableProperties = new Dictionary<QueryItem, IReadOnlyCollection<QueryItemPropertyModel>>();

            public Context(QueryDefinitionParser parser, XmlElement definition)
            {
                _parser = parser;
                _definition = definition;
            }

            public QueryDefinition Parse()
            {
                // Materialized because these nodes are walked twice: here to create the query
                // items, and again below to parse their conditions once the tree exists.
                var queryItemNodes = Relationships("qry_QueryItem").ToList();
                foreach (var node in queryItemNodes)
                {
                    var queryItem = new QueryItem
                    {
                        RefId = Text(node, "ref_id"),
                        Alias = Text(node, "alias"),
                        ItemTypeId = ItemId(node, "item_type"),
                    };
                    // Empty or repeated ref_ids are refused, which lets the second loop index the
                    // dictionary by ref_id without a check.
                    if (string.IsNullOrEmpty(queryItem.RefId) || _queryItemsByRefId.ContainsKey(queryItem.RefId))
                    {
                        throw new ArgumentException(Invariant($"Query item '{queryItem.Alias}' has an empty or repeated ref_id."));
                    }

                    _queryItemsByRefId.Add(queryItem.RefId, queryItem);
                }

                var referenceNodes = Relationships("qry_QueryReference").ToList();
                var references = new List<(QueryReference Reference, XmlElement Node)>();
                QueryItem root = null;
                foreach (var node in referenceNodes)
                {
                    // An empty parent_ref_id marks the reference to the root. An unknown non-empty
                    // parent, or an empty or unknown child_ref_id, throws in FindQueryItem.
                    var parentRefId = Text(node, "parent_ref_id");
                    var reference = new QueryReference
                    {
                        RefId = Text(node, "ref_id"),
                        ParentQueryItem = string.IsNullOrEmpty(parentRefId) ? null : FindQueryItem(parentRefId),
                        ChildQueryItem = FindQueryItem(Text(node, "child_ref_id")),
                    };
                    // A reference without a parent only names the root and is not added to either
                    // item's reference lists; if several have no parent, the last one read wins.
                    if (reference.ParentQueryItem == null)
                    {
                        root = reference.ChildQueryItem;
                        continue;
                    }

                    reference.ParentQueryItem.OutgoingReferences.Add(reference);
                    reference.ChildQueryItem.IncomingReferences.Add(reference);
                    references.Add((reference, node));
                }

                // Without a parentless reference, the root is the single query item that no
                // reference points to; when there is none, ArgumentException is thrown.
                root ??= _queryItemsByRefId.Values.SingleOrDefault(q => q.IncomingReferences.Count == 0)
                    ?? throw new ArgumentException("The query definition has no root query item.");

                var tree = new XmlDocument();
                // The tree holds only query items reachable from the root. Conditions of
                // unreachable items still parse, but a query_items_xpath in them fails in
                // SelectQueryItem.
                tree.AppendChild(BuildTree(tree, root, new HashSet<QueryItem>()));

                foreach (var node in queryItemNodes)
                {
                    var queryItem = _queryItemsByRefId[Text(node, "ref_id")];
                    // The parser's flag decides whether query_items_xpath is followed in a query
                    // item's own condition.
                    queryItem.Condition = ParseCondition(node, queryItem, _parser.EnableQueryItemsXPathOnQueryItemProcessing);
                    queryItem.SelectProperties = Relationships(node, "qry_QueryItemSelectProperty")
                        .Select(p => new QueryItemProperty { QueryItem = queryItem, Name = Text(p, "property_name") })
                        .ToList();
                }

                foreach (var (reference, node) in references)
                {
                    // Reference conditions always follow query_items_xpath, and their properties
                    // belong to the child query item unless an XPath selects another.
                    reference.Condition = ParseCondition(node, reference.ChildQueryItem, true);
                }

                return new QueryDefinition(root);
            }

            /// <summary>
            /// Builds the Item element for a query item and, recursively, for the child of each
            /// outgoing reference, in reference order. path holds the items on the way down from
            /// the root, so a reference back to one of them is skipped: with A→B and B→A, only B
            /// under A is built. An item reached along two paths is built twice; A→B, A→C, C→B puts
            /// B under A and again under C.
            /// </summary>
            private XmlElement BuildTree(XmlDocument tree, QueryItem queryItem, HashSet<QueryItem> path)
            {
                var element = tree.CreateElement("Item");
                element.SetAttribute("alias", queryItem.Alias);
                element.SetAttribute("ref_id", queryItem.RefId);
                element.SetAttribute("type", queryItem.ItemTypeId);
                // TryAdd keeps the first element built for an item, while Add on the reverse map
                // cannot collide because every element is new.
                _treeNodes.TryAdd(queryItem, element);
                _treeQueryItems.Add(element, queryItem);

                path.Add(queryItem);
                foreach (var reference in queryItem.OutgoingReferences.Where(r => !path.Contains(r.ChildQueryItem)))
                {
                    element.AppendChild(BuildTree(tree, reference.ChildQueryItem, path));
                }

                // Removing the item on the way back up lets a sibling branch reach it again; only
                // ancestors are excluded.
                path.Remove(queryItem);
                return element;
            }

            /// <summary>
            /// The condition is either a condition element inside filter_xml or, when there is
            /// none, XML held as text in filter_xml, which is loaded into its own document. A
            /// missing filter_xml, blank text or a condition with no child element yields null,
            /// meaning no condition.
            /// </summary>
            private Expression ParseCondition(XmlElement owner, QueryItem queryItem, bool allowQueryItemsXPath)
            {
                var filter = owner.SelectSingleNode("filter_xml") as XmlElement;
                XmlElement condition = filter?.SelectSingleNode("condition") as XmlElement;
                if (condition == null && !string.IsNullOrWhiteSpace(filter?.InnerText))
                {
                    // With no resolver, external resources named in the loaded text are not
                    // fetched.
                    var document = new XmlDocument { XmlResolver = null };
                    try
                    {
                        document.LoadXml(filter.InnerText);
                    }
                    catch (XmlException ex)
                    {
                        throw new ArgumentException(Invariant($"The condition of '{queryItem.Alias}' is not well-formed XML: {ex.Message}"), ex);
                    }

                    condition = document.DocumentElement;
                }

                if (condition == null)
                {
                    return null;
                }

                // Only loaded text can reach this with another root name, because the element
                // found directly is selected by the name condition.
                if (condition.LocalName != "condition")
                {
                    throw new NotSupportedException(Invariant($"'{condition.LocalName}' is not supported as the root of a condition."));
                }

                var operands = Elements(condition).ToList();
                if (operands.Count == 0)
                {
                    return null;
                }

                if (operands.Count > 1)
                {
                    throw new ArgumentException("A condition holds one expression.");
                }

                return ParseExpression(operands[0], queryItem, allowQueryItemsXPath);
            }

            /// <summary>
            /// Recursive descent in which the element name picks the expression. and, or and not
            /// take nested expressions, and the rest take values through ParseValue. Operands are
            /// the child elements in document order; text and comments between them are ignored.
            /// </summary>
            private Expression ParseExpression(XmlElement element, QueryItem queryItem, bool allowXPath)
            {
                var operands = Elements(element).ToList();
                switch (element.LocalName)
                {
                    case "and":
                    case "or":
                        var expressions = operands.Select(e => ParseExpression(e, queryItem, allowXPath)).ToList();
                        if (expressions.Count == 0)
                        {
                            throw new ArgumentException(Invariant($"'{element.LocalName}' has no operands."));
                        }

                        // A single operand collapses to itself: an and holding only one eq returns
                        // that EqualExpression, not an AndExpression.
                        if (expressions.Count == 1)
                        {
                            return expressions[0];
                        }

                        return element.LocalName == "and" ? new AndExpression(expressions) : new OrExpression(expressions);
                    case "not":
                        Expect(element, operands, 1);
                        return new NotExpression(ParseExpression(operands[0], queryItem, allowXPath));
                    case "true":
                        Expect(element, operands, 0);
                        return new TrueExpression();
                    case "false":
                        Expect(element, operands, 0);
                        return new FalseExpression();
                    case "null":
                        Expect(element, operands, 1);
                        return new NullExpression(ParseValue(operands[0], queryItem, allowXPath));
                    case "exists":
                        Expect(element, operands, 1);
                        return new ExistsExpression(ParseValue(operands[0], queryItem, allowXPath));
                    case "in":
                        if (operands.Count < 2)
                        {
                            throw new ArgumentException("'in' needs a value and at least one value to look in.");
                        }

                        // The first value is the one tested and the rest form the list: a property
                        // state followed by constants A and B gives InExpression(state, [A, B]).
                        var values = operands.Select(e => ParseValue(e, queryItem, allowXPath)).ToList();
                        return new InExpression(values[0], values.Skip(1).ToList());
                    case "method":
                        var name = element.GetAttribute("name");
                        if (string.IsNullOrEmpty(name))
                        {
                            throw new ArgumentException("'method' has no name.");
                        }

                        // method takes any number of values, zero included, as its arguments in
                        // order.
                        return new MethodCallExpression(name, operands.Select(e => ParseValue(e, queryItem, allowXPath)).ToList());
                }

                // Every other name must have exactly two operands before the name itself is
                // checked. An unknown element with one child therefore throws the operand-count
                // ArgumentException, and only with two children the NotSupportedException below.
                Expect(element, operands, 2);
                var first = ParseValue(operands[0], queryItem, allowXPath);
                var second = ParseValue(operands[1], queryItem, allowXPath);
                switch (element.LocalName)
                {
                    case "eq":
                        return new EqualExpression(first, second);
                    case "ne":
                        return new NotEqualExpression(first, second);
                    case "gt":
                        return new GreaterExpression(first, second);
                    case "ge":
                        return new GreaterOrEqualExpression(first, second);
                    case "lt":
                        return new LessExpression(first, second);
                    case "le":
                        return new LessOrEqualExpression(first, second);
                    case "like":
                        return new LikeExpression(first, second);
                }

                throw new NotSupportedException(Invariant($"'{element.LocalName}' is not a supported expression."));
            }

            /// <summary>
            /// constant keeps its full inner text untrimmed, so surrounding spaces belong to the
            /// value. A variable without a name attribute gets an empty name, since GetAttribute
            /// returns an empty string for a missing attribute.
            /// </summary>
            private Value ParseValue(XmlElement element, QueryItem queryItem, bool allowXPath)
            {
                switch (element.LocalName)
                {
                    case "constant":
                        return new Constant(element.InnerText);
                    case "variable":
                        return new Variable(element.GetAttribute("name"));
                    case "property":
                        // property, count, any and all differ only in the wrapper; all four
                        // resolve their query item and name the same way.
                        return new Property(ParseProperty(element, queryItem, allowXPath));
                    case "count":
                        return new Count(ParseProperty(element, queryItem, allowXPath));
                    case "any":
                        return new Any(ParseProperty(element, queryItem, allowXPath));
                    case "all":
                        return new All(ParseProperty(element, queryItem, allowXPath));
                }

                throw new NotSupportedException(Invariant($"'{element.LocalName}' is not a supported value."));
            }

            /// <summary>
            /// When allowXPath is false, the query_items_xpath attribute is ignored and the
            /// property always belongs to queryItem.
            /// </summary>
            private QueryItemProperty ParseProperty(XmlElement element, QueryItem queryItem, bool allowXPath)
            {
                var xpath = element.GetAttribute("query_items_xpath");
                if (allowXPath && !string.IsNullOrEmpty(xpath))
                {
                    queryItem = SelectQueryItem(queryItem, xpath);
                }

                var name = element.GetAttribute("name");
                // The provider is asked once per query item; later properties of the same item
                // reuse the cached list.
                if (!_availableProperties.TryGetValue(queryItem, out var available))
                {
                    available = _parser._propertiesProvider.GetAvailableProperties(new QueryItemModel(queryItem.ItemTypeId, queryItem.RefId));
                    _availableProperties.Add(queryItem, available);
                }

                // Names are matched case-sensitively, and an empty or missing name is refused like
                // an unknown one.
                if (string.IsNullOrEmpty(name) || !available.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal)))
                {
                    throw new ArgumentException(Invariant($"Property '{name}' is not available on query item '{queryItem.Alias}'."));
                }

                return new QueryItemProperty { QueryItem = queryItem, Name = name };
            }

            private QueryItem SelectQueryItem(QueryItem context, string xpath)
            {
                if (!_treeNodes.TryGetValue(context, out var node))
                {
                    throw new ArgumentException(Invariant($"Query item '{context.Alias}' is not reached from the root query item."));
                }

                XmlNodeList selected;
                try
                {
                    selected = node.SelectNodes(xpath);
                }
                catch (System.Xml.XPath.XPathException ex)
                {
                    throw new ArgumentException(Invariant($"query_items_xpath '{xpath}' is not valid: {ex.Message}"), ex);
                }

                // Exactly one node must match, and it must be a tree Item element; a match on an
                // attribute, or ".." from the root (which selects the document), fails here.
                if (selected.Count != 1 || !(selected[0] is XmlElement element) || !_treeQueryItems.TryGetValue(element, out var queryItem))
                {
                    throw new ArgumentException(Invariant($"query_items_xpath '{xpath}' does not select exactly one query item."));
                }

                return queryItem;
            }

            private QueryItem FindQueryItem(string refId)
            {
                if (string.IsNullOrEmpty(refId) || !_queryItemsByRefId.TryGetValue(refId, out var queryItem))
                {
                    throw new ArgumentException(Invariant($"No query item has ref_id '{refId}'."));
                }

                return queryItem;
            }

            private IEnumerable<XmlElement> Relationships(string type) => Relationships(_definition, type);

            /// <summary>
            /// Only the direct Relationships/Item children of the item are read, with the type
            /// attribute compared exactly.
            /// </summary>
            private static IEnumerable<XmlElement> Relationships(XmlElement item, string type) =>
                item.SelectNodes("Relationships/Item").OfType<XmlElement>().Where(e => e.GetAttribute("type") == type);

            private static IEnumerable<XmlElement> Elements(XmlElement element) => element.ChildNodes.OfType<XmlElement>();

            /// <summary>
            /// Returns the trimmed inner text of the first child with that name, or an empty string
            /// when there is none, so callers test for empty rather than null.
            /// </summary>
            private static string Text(XmlElement item, string name) => item.SelectSingleNode(name)?.InnerText.Trim() ?? string.Empty;

            /// <summary>
            /// An item property holds either the id as text or the item itself.
            /// </summary>
            private static string ItemId(XmlElement item, string name)
            {
                if (item.SelectSingleNode(name + "/Item") is XmlElement nested)
                {
                    var id = nested.GetAttribute("id");
                    // The id attribute wins; an id child element is the fallback.
                    return string.IsNullOrEmpty(id) ? Text(nested, "id") : id;
                }

                return Text(item, name);
            }

            private static void Expect(XmlElement element, IReadOnlyCollection<XmlElement> operands, int count)
            {
                if (operands.Count != count)
                {
                    throw new ArgumentException(Invariant($"'{element.LocalName}' takes {count} operand(s), not {operands.Count}."));
                }
            }

            /// <summary>
            /// Formats messages with the invariant culture, so counts in them do not vary with the
            /// current culture.
            /// </summary>
            private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
        }
    }
}
