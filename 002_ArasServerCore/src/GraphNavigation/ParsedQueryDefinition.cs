namespace Aras.Server.Core.GraphNavigation
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Aras.IOM;
    using Aras.QueryBuilder;

    /// <summary>
    /// The query items and references of a qry_QueryDefinition item, each kept with the item it was
    /// read from so that graph navigation can change the definition before running it. Conditions
    /// stay as their filter_xml text.
    /// </summary>
    internal class ParsedQueryDefinition
    {
        private const string ReferencePathPropertyName = "QB_query_reference_path";

        public ParsedQueryDefinition(Item queryDefinitionItem)
        {
            QueryDefinitionItem = queryDefinitionItem;

            var queryItems = queryDefinitionItem.getRelationships("qry_QueryItem");
            for (var i = 0; i < queryItems.getItemCount(); i++)
            {
                var queryItemItem = queryItems.getItemByIndex(i);
                var itemType = queryItemItem.getPropertyItem("item_type");
                var queryItem = new QueryItem
                {
                    RefId = queryItemItem.getProperty("ref_id"),
                    Alias = queryItemItem.getProperty("alias"),
                    ItemTypeId = itemType != null ? itemType.getID() : queryItemItem.getProperty("item_type"),
                };

                QueryItemsMapping[queryItem] = queryItemItem;
                QueryItemsByRefId[queryItem.RefId] = queryItem;
                QueryItemsByAlias[queryItem.Alias] = queryItem;
                QueryItemsConditionsByRefId[queryItem.RefId] = queryItemItem.getProperty("filter_xml");
            }

            var references = queryDefinitionItem.getRelationships("qry_QueryReference");
            for (var i = 0; i < references.getItemCount(); i++)
            {
                var referenceItem = references.getItemByIndex(i);
                var parentRefId = referenceItem.getProperty("parent_ref_id");
                var reference = new QueryReference
                {
                    RefId = referenceItem.getProperty("ref_id"),
                    ParentQueryItem = string.IsNullOrEmpty(parentRefId) ? null : QueryItemsByRefId[parentRefId],
                    ChildQueryItem = QueryItemsByRefId[referenceItem.getProperty("child_ref_id")],
                    IsReferencingItem = referenceItem.getProperty("is_referencing_item") == "1",
                };

                reference.ParentQueryItem?.OutgoingReferences.Add(reference);
                reference.ChildQueryItem.IncomingReferences.Add(reference);
                QueryReferencesMapping[reference] = referenceItem;
                QueryReferencesConditionsData[reference] = ReadConditionData(referenceItem.getProperty("filter_xml"));
                if (!string.IsNullOrEmpty(reference.RefId))
                {
                    QueryReferenceByRefId[reference.RefId] = reference;
                }

                if (reference.ParentQueryItem == null)
                {
                    RootQueryReference = reference;
                }
            }
        }

        public Item QueryDefinitionItem { get; }

        /// <summary>
        /// The reference without a parent, which names the root query item; null when the definition
        /// has none until <see cref="AddMissingReferencePathProperties"/> adds it.
        /// </summary>
        public QueryReference RootQueryReference { get; private set; }

        public Dictionary<QueryItem, Item> QueryItemsMapping { get; } = new Dictionary<QueryItem, Item>();

        public Dictionary<QueryReference, Item> QueryReferencesMapping { get; } = new Dictionary<QueryReference, Item>();

        /// <summary>
        /// In the order of the qry_QueryItem relationships.
        /// </summary>
        public Dictionary<string, QueryItem> QueryItemsByRefId { get; } = new Dictionary<string, QueryItem>();

        public Dictionary<string, QueryItem> QueryItemsByAlias { get; } = new Dictionary<string, QueryItem>();

        /// <summary>
        /// The references that have a ref_id.
        /// </summary>
        public Dictionary<string, QueryReference> QueryReferenceByRefId { get; } = new Dictionary<string, QueryReference>();

        /// <summary>
        /// The filter_xml of each query item, by its ref_id.
        /// </summary>
        public Dictionary<string, string> QueryItemsConditionsByRefId { get; } = new Dictionary<string, string>();

        /// <summary>
        /// What the filter_xml of each reference tells: under "propertyPairs", the properties its
        /// eq elements join, the parent query item's property (the one named through
        /// query_items_xpath) to the child's, for example "id" to "source_id".
        /// </summary>
        public Dictionary<QueryReference, Dictionary<string, object>> QueryReferencesConditionsData { get; } = new Dictionary<QueryReference, Dictionary<string, object>>();

        /// <summary>
        /// Node definitions by the alias of their start query item; filled by the loader of the
        /// graph view definition.
        /// </summary>
        public Dictionary<string, GraphNodeDefinition> NodeDefinitionsMapping { get; } = new Dictionary<string, GraphNodeDefinition>();

        /// <summary>
        /// Makes every query item select QB_query_reference_path, which graph navigation reads from
        /// the result items, and adds the root reference (to the first query item nothing refers
        /// to) when the definition has none.
        /// </summary>
        public void AddMissingReferencePathProperties()
        {
            foreach (var queryItemItem in QueryItemsMapping.Values)
            {
                var selectProperties = queryItemItem.getRelationships("qry_QueryItemSelectProperty");
                var selected = false;
                for (var i = 0; i < selectProperties.getItemCount() && !selected; i++)
                {
                    selected = selectProperties.getItemByIndex(i).getProperty("property_name") == ReferencePathPropertyName;
                }

                if (!selected)
                {
                    var selectProperty = QueryDefinitionItem.newItem("qry_QueryItemSelectProperty");
                    selectProperty.setProperty("property_name", ReferencePathPropertyName);
                    queryItemItem.addRelationship(selectProperty);
                }
            }

            if (RootQueryReference == null)
            {
                var root = QueryItemsByRefId.Values.First(queryItem => queryItem.IncomingReferences.Count == 0);
                RootQueryReference = new QueryReference { ChildQueryItem = root };
                root.IncomingReferences.Add(RootQueryReference);

                var referenceItem = QueryDefinitionItem.newItem("qry_QueryReference");
                referenceItem.setProperty("child_ref_id", root.RefId);
                QueryDefinitionItem.addRelationship(referenceItem);
                QueryReferencesMapping[RootQueryReference] = referenceItem;
            }
        }

        private static Dictionary<string, object> ReadConditionData(string filterXml)
        {
            var propertyPairs = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(filterXml))
            {
                foreach (var eq in XDocument.Parse(filterXml).Descendants("eq"))
                {
                    var properties = eq.Elements("property").ToList();
                    var parent = properties.FirstOrDefault(p => !string.IsNullOrEmpty((string)p.Attribute("query_items_xpath")));
                    var child = properties.FirstOrDefault(p => string.IsNullOrEmpty((string)p.Attribute("query_items_xpath")));
                    if (properties.Count == 2 && parent != null && child != null)
                    {
                        propertyPairs[(string)parent.Attribute("name")] = (string)child.Attribute("name");
                    }
                }
            }

            return new Dictionary<string, object> { ["propertyPairs"] = propertyPairs };
        }

        /// <summary>
        /// Every chain of references leading from start down to end, none passing a query item
        /// twice; when start is end, the loops back to it.
        /// </summary>
        public static IEnumerable<List<QueryReference>> FindAllPaths(QueryItem start, QueryItem end)
        {
            var paths = new List<List<QueryReference>>();
            FindPaths(start, end, new List<QueryReference>(), new HashSet<QueryItem> { start }, paths);
            return paths;
        }

        private static void FindPaths(QueryItem current, QueryItem end, List<QueryReference> path, HashSet<QueryItem> visited, List<List<QueryReference>> paths)
        {
            foreach (var reference in current.OutgoingReferences)
            {
                path.Add(reference);
                if (reference.ChildQueryItem == end)
                {
                    paths.Add(new List<QueryReference>(path));
                }
                else if (visited.Add(reference.ChildQueryItem))
                {
                    FindPaths(reference.ChildQueryItem, end, path, visited, paths);
                    visited.Remove(reference.ChildQueryItem);
                }

                path.RemoveAt(path.Count - 1);
            }
        }
    }
}
