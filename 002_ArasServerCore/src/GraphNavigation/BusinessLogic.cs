/*
 * Builds graph views of items, both for a first load and for expanding one node, in one of two
 * modes chosen by whether the graph view definition carries a query definition. Without one, it
 * reads an item type's item-valued properties and relationship names through the data access
 * layer, fetches the items and attaches connector keys to each built node. With one, it rewrites
 * the parsed query definition held by the view in place, then runs it as a single query and walks
 * the returned item tree outward and inward. The rewrites are id filters, recursion-depth
 * conditions, removal of uninvolved query references and, when expanding, cloned query items under
 * GN_ aliases. Results go into a Graph whose nodes are deduplicated by key and whose connectors
 * are deduplicated by key together with both end node keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.GraphNavigation
{
    /// <summary>
    /// The public methods use the injected services; every helper below is static and works only on
    /// its arguments, many of which it changes in place.
    /// </summary>
    internal class BusinessLogic
    {
        /// <summary>
        /// The data access layer answers schema lookups (an item type's item properties mapped to
        /// their target type names, and its relationship names) and runs item and query-definition
        /// fetches. The compiler and method cache are only handed on when default node definitions
        /// or connector definitions are created. The item type cache only turns a target type name
        /// into its id.
        /// </summary>
        private readonly IDataAccessLayer _dataAccessLayer;
        private readonly IServerMethodTypeCompiler _serverMethodTypeCompiler;
        private readonly ICacheMethod _cacheMethod;
        private readonly ICacheItemType _cacheItemType;

        public BusinessLogic(IDataAccessLayer dataAccessLayer, IServerMethodTypeCompiler methodTypeCompiler, ICacheMethod cacheMethod, ICacheItemType cacheItemType)
        {
            _dataAccessLayer = dataAccessLayer;
            _serverMethodTypeCompiler = methodTypeCompiler;
            _cacheMethod = cacheMethod;
            _cacheItemType = cacheItemType;
        }

        /// <summary>
        /// Shortcut with level 0. In the query-definition mode that yields the matched root node
        /// with its connector keys but no descendants; the plain mode never reads level.
        /// </summary>
        public Graph GetNodes(GraphViewDefinition gvd, string itemType, string idList)
        {
            return GetNodes(gvd, itemType, idList, 0);
        }

        /// <summary>
        /// Returns a graph holding only the view's name and id when nothing is found. idList is
        /// comma-separated: the plain mode passes it whole to the data access layer, while the
        /// query mode uses only its first id. level counts node levels to unfold in both
        /// directions.
        /// </summary>
        public Graph GetNodes(GraphViewDefinition gvd, string itemType, string idList, int level)
        {
            var resultGraph = new Graph
            {
                Name = gvd.Name,
                GraphViewDefinitionId = gvd.Id
            };

            // A null query definition selects the plain mode, which builds nodes straight from
            // item type metadata instead of running the view's query.
            if (gvd.QueryDefinition == null)
            {
                // Falls back to a default node definition when the view defines none for this item
                // type name; the default is created anew on each call.
                var nodeDefinition = gvd.Nodes.FirstOrDefault(definition => definition.TypeDefinition.ItemType.Name == itemType) ??
                                     GraphNodeDefinition.CreateDefault(_serverMethodTypeCompiler, _cacheMethod);
                // Property names bound by the node definition's properties are gathered so the
                // fetch below selects them along with the connector properties; Distinct then
                // drops names present in both lists.
                var itemTypeProperties = new List<string>();
                foreach (var property in nodeDefinition.TypeDefinition.Properties)
                {
                    itemTypeProperties.AddRange(property.GetListOfBoundItemsProperties());
                }

                // Maps each item-valued property name to the name of the item type it points at;
                // the keys are fetched and the values choose the connector definition.
                var outgoingConnectors = _dataAccessLayer.GetItemTypeProperties(itemType);
                // Relationship names are materialised once because the list is both handed to the
                // fetch and iterated again for every node.
                var incomingConnectors = _dataAccessLayer.GetItemTypeRelationships(itemType).ToList();

                foreach (var item in _dataAccessLayer.GetItems(itemType, idList, outgoingConnectors.Keys.ToList().Concat(itemTypeProperties).Distinct(), incomingConnectors))
                {
                    var nodes = nodeDefinition.BuildNodes(item, gvd); //Currently we don't support Level aggregation (BuildNodes builds one node for collection of Items)
                    foreach (var node in nodes)
                    {
                        foreach (var outgoingConnector in outgoingConnectors)
                        {
                            var connector = gvd.GetConnectorDefinition(itemType, outgoingConnector.Value, _serverMethodTypeCompiler, _cacheMethod);
                            // A property connector carries the property name and the source item's
                            // id; GetKey receives an empty item array since no relationship item
                            // stands behind a property reference.
                            node.OutgoingConnectors.Add(new ConnectorKey
                            {
                                ConnectorId = connector.TypeDefinition.GetKey(new Item[0]),
                                PropertyName = outgoingConnector.Key,
                                ItemTypeId = item.getID()
                            });
                        }

                        // Relationship connectors are also added to the node's OutgoingConnectors
                        // list: one key per relationship item returned under that name, each keyed
                        // by GetKey over that single item and carrying its id.
                        foreach (var incomingConnector in incomingConnectors)
                        {
                            var connector = gvd.GetConnectorDefinition(itemType, incomingConnector, _serverMethodTypeCompiler, _cacheMethod);
                            Item relationship = item.getRelationships(incomingConnector);
                            for (int i = 0; i < relationship.getItemCount(); i++)
                            {
                                Item relationshipType = relationship.getItemByIndex(i);
                                node.OutgoingConnectors.Add(new ConnectorKey
                                {
                                    ConnectorId = connector.TypeDefinition.GetKey(new[] { relationshipType }),
                                    RelationshipName = incomingConnector,
                                    RelationshipTypeId = relationshipType.getID()
                                });
                            }
                        }

                        resultGraph.Nodes.Add(node);
                    }
                }
            }
            else
            {
                // The requested item type must be one of the view's item types. Otherwise an
                // InnovatorServerException naming the type and the view is thrown before the query
                // definition is touched.
                var graphViewItemType = gvd.ItemTypes.FirstOrDefault(typeDefinition => typeDefinition.ItemType.Name == itemType);
                if (graphViewItemType == null)
                {
                    throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture, "Itemtype {0} is not supported by graph view definition {1} \"{2}\".", itemType, gvd.Id, gvd.Name));
                }

                var startNodeDefinition = graphViewItemType.NodeDefinition;
                ParsedQueryDefinition parsedQueryDefinition = gvd.QueryDefinition;
                parsedQueryDefinition.AddMissingReferencePathProperties();
                // The root query reference is pointed at the start query item of this type's node
                // definition, so the query begins at the requested type.
                parsedQueryDefinition.QueryReferencesMapping[parsedQueryDefinition.RootQueryReference].setProperty("child_ref_id", startNodeDefinition.StartQueryItem.RefId);

                // Only the first id is used: for "a,b" the query is filtered to a alone, and an
                // empty idList yields one empty id.
                var id = idList.Split(',').First();
                // The id test is merged into the root reference's existing filter_xml by
                // SetIdCondition.
                SetIdCondition(parsedQueryDefinition.QueryReferencesMapping[parsedQueryDefinition.RootQueryReference], id);

                var involvedQueryReferences = new List<QueryReference>();
                // Recursions are cycles of query references. Each gets a filter_xml on its
                // recursive query item limiting how often the cycle repeats, and its references
                // are recorded as involved.
                var recursions = GetRecursions(parsedQueryDefinition);
                if (recursions.Count > 0)
                {
                    SetQueryReferencePathForAllRecursions(recursions, parsedQueryDefinition, involvedQueryReferences, level);
                }

                // Adds the root reference and the references reachable within level node levels.
                // It also adds any references named inside the conditions of those references'
                // child items.
                PopulateInvolvedQueryReferences(involvedQueryReferences, parsedQueryDefinition, level);
                // The set gives the pruning loop a lookup that uses QueryReference's own equality.
                var involvedQueryReferencesSet = new HashSet<QueryReference>(involvedQueryReferences.Distinct());

                //Remove unnecessary qry_QueryReferences
                foreach (var qryRef in parsedQueryDefinition.QueryReferencesMapping)
                {
                    // Every reference not involved is removed from the query definition item, so
                    // the fetched tree is limited to the involved ones; its entry stays in
                    // QueryReferencesMapping.
                    if (!involvedQueryReferencesSet.Contains(qryRef.Key))
                    {
                        parsedQueryDefinition.QueryDefinitionItem.removeRelationship(qryRef.Value);
                    }
                }

                // Only the first returned item is used as the root of the walks; when nothing
                // matches, the graph built above with just name and id is returned.
                var rootItem = _dataAccessLayer.GetItems(parsedQueryDefinition.QueryDefinitionItem).FirstOrDefault();
                if (rootItem != null)
                {
                    // The first entry of NodeDefinitionsMapping is taken as the root node
                    // definition; the walks look its alias up again by the definition's Id.
                    var kvp = parsedQueryDefinition.NodeDefinitionsMapping.FirstOrDefault();
                    // The same tree is walked twice from the root, along outgoing and then
                    // incoming connector definitions, each up to level node levels. Both node
                    // lists start with the root node, which GetResultGraph relies on.
                    Tuple<List<GraphNode>, List<GraphConnector>> outDescendants = GetDescendantsByLevel(level, true, kvp.Value, rootItem, parsedQueryDefinition, gvd, null, true);
                    Tuple<List<GraphNode>, List<GraphConnector>> inDescendants = GetDescendantsByLevel(level, false, kvp.Value, rootItem, parsedQueryDefinition, gvd, null, true);

                    resultGraph = GetResultGraph(outDescendants, inDescendants, gvd);
                }
            }

            return resultGraph;
        }

        /// <summary>
        /// For every recursion, builds a filter that stops the query from repeating the cycle more
        /// often than level needs, and records the path from the root to the cycle plus the cycle
        /// itself as involved. Each recursion list arrives ordered upward from the recursive item
        /// and is reversed in place here, so it reads root-first afterwards.
        /// </summary>
        private static void SetQueryReferencePathForAllRecursions(
            List<List<QueryReference>> recursions,
            ParsedQueryDefinition queryDefinition,
            List<QueryReference> involvedQueryReferences,
            int level)
        {
            // recursion = qryRefRootPath + qryRefRec1
            foreach (List<QueryReference> recursion in recursions)
            {
                // A recursion's first reference ends at the query item where the cycle starts and
                // closes, so its child is the item that receives the filter.
                QueryReference qryRefRec = recursion.First();
                QueryItem queryItemRec = qryRefRec.ChildQueryItem;
                // Searches upward from that item toward the root while ignoring the cycle's first
                // reference, so the path found enters through the item's other incoming reference.
                List<QueryReference> qryRefRootPath = FindQueryReferencePath(
                                                            queryDefinition,
                                                            queryItemRec.RefId,
                                                            null, // root
                                                            new List<string>() { qryRefRec.RefId }) // we search for root first time, so expect that qryRef rec1 leads jus to root
                                                        ?? new List<QueryReference>();
                // Both lists are reversed so that, joined with slashes, they form a path string
                // from the root downward.
                recursion.Reverse();
                qryRefRootPath.Reverse(); // to reverse the direction of paths, so they will lead from root

                // to calculate the number of item levels remained until recursion is met
                involvedQueryReferences.AddRange(qryRefRootPath);
                involvedQueryReferences.AddRange(recursion);

                // Counts only references whose child alias has a node definition, so query items
                // without a node do not count as levels.
                int recNodesCount = GetNodesCount(queryDefinition, recursion);
                // Example: a root path with 2 node items and a cycle with 1 node gives
                // nodesToRootCount 1; a cycle with 2 nodes leaves it at 2.
                int nodesToRootCount = GetNodesCount(queryDefinition, qryRefRootPath) - (recNodesCount == 1 ? 1 : 0); // -1 because recNodesLevelCount includes up border of recursion.

                decimal repeatCount = GetRecursionRepeatCount(level, nodesToRootCount, recNodesCount);
                Item recursionQueryItem = queryDefinition.QueryItemsMapping[queryItemRec];
                // The condition replaces any filter_xml the recursive query item's qry_QueryItem
                // had.
                string condition = GetConditionForRecursionQueryItem(qryRefRootPath, recursion.Select(x => x.RefId), repeatCount);
                recursionQueryItem.setProperty("filter_xml", condition);
            }
        }

        /// <summary>
        /// Builds a ne condition on QB_query_reference_path whose constant is the root path
        /// followed by the cycle in brackets and the repeat count. Example: root refs a and b,
        /// cycle refs c and d, repeatCount 2 give a/b(/c/d){2}.
        /// </summary>
        private static string GetConditionForRecursionQueryItem(List<QueryReference> qryRefPathToRoot, IEnumerable<string> refIds, decimal repeatCount)
        {
            string rootPath = string.Join("/", qryRefPathToRoot.Select(x => x.RefId));
            string recPath = string.Join("/", refIds);
            string recItemPath = $"{rootPath}(/{recPath}){{{repeatCount}}}";

            // With an empty root path the text starts with "(/" and the slash after the bracket is
            // dropped: cycle c, d with repeatCount 3 becomes (c/d){3}.
            if (recItemPath.StartsWith("(/", StringComparison.Ordinal))
                recItemPath = recItemPath.Remove(1, 1);

            return "<condition>"
                        + @"<ne><property name=""QB_query_reference_path""/>"
                        + "<constant>" + recItemPath + "</constant>"
                        + "</ne>"
                    + "</condition>";
        }

        /// <summary>
        /// Levels left after the nodes leading to the cycle, divided by the nodes per cycle, plus
        /// one, rounded up. Example: level 3, nodesToRootCount 1, recNodesCount 2 give ceil(2/2 +
        /// 1) = 2; level 0, nodesToRootCount 1, recNodesCount 1 give ceil(-1 + 1) = 0. A
        /// recNodesCount of 0 makes decimal.Divide throw DivideByZeroException.
        /// </summary>
        private static decimal GetRecursionRepeatCount(int level, int nodesToRootCount, int recNodesCount)
        {
            var repeatCnt = Math.Ceiling(decimal.Divide(level - nodesToRootCount, recNodesCount) + decimal.One);

            // A zero result is raised to one only when level reaches at least the nodes before the
            // cycle.
            if (repeatCnt == decimal.Zero && level >= nodesToRootCount)
                repeatCnt = decimal.One;

            return repeatCnt;
        }

        /// <summary>
        /// Duplicates in the list are counted each time, and an empty list gives 0.
        /// </summary>
        private static int GetNodesCount(ParsedQueryDefinition queryDefinition, List<QueryReference> queryReferences)
        {
            var nodesCount = 0;
            foreach (var qryRef in queryReferences)
            {
                if (queryDefinition.NodeDefinitionsMapping.ContainsKey(qryRef.ChildQueryItem.Alias))
                    nodesCount++;
            }

            return nodesCount;
        }

        /// <summary>
        /// Tries every query item that is the child of some reference as a cycle start, searching
        /// from that item back to itself.
        /// </summary>
        private static List<List<QueryReference>> GetRecursions(ParsedQueryDefinition queryDefinition)
        {
            // Projects each query reference to its child item's ref id and removes repeats, so
            // each child item is searched once.
            var refIdParentChildIdMap = queryDefinition
                                            .QueryReferenceByRefId
                                            .ToDictionary(x => x.Key,
                                                          y => Tuple.Create(y.Value.ParentQueryItem?.RefId, y.Value.ChildQueryItem.RefId))
                                            .Select(x => x.Value.Item2)
                                            .Distinct();

            var recursions = new List<List<QueryReference>>();
            foreach (string startQueryItemRefId in refIdParentChildIdMap)
            {
                List<QueryReference> recursion = FindQueryReferencePathRecursion(queryDefinition, startQueryItemRefId);

                // The null-conditional test treats a null path like a missing one;
                // single-reference paths are dropped.
                if (recursion?.Count > 1)
                {
                    recursions.Add(recursion);
                }
            }

            return recursions;
        }

        /// <summary>
        /// Searches upward from a query item along incoming references, child to parent, one
        /// generation at a time, returning the first path that reaches endQueryItemRefId, or the
        /// root when that is null. The first reference's child is the start item and the last
        /// reference reaches the end. refToIgnore names references that are never extended; items
        /// with at most minRefCount incoming references return null at once.
        /// </summary>
        private static List<QueryReference> FindQueryReferencePath(
            ParsedQueryDefinition queryDefinition,
            string startQueryItemRefId,
            string endQueryItemRefId,
            List<string> refToIgnore = null,
            int minRefCount = 0)
        {
            IEnumerable<QueryReference> possibleNextFromItemReferencesPaths = queryDefinition.QueryItemsByRefId[startQueryItemRefId].IncomingReferences;
            // This count still includes references without a parent item, which are filtered out
            // only on the next line.
            if (possibleNextFromItemReferencesPaths.Count() <= minRefCount)
            {
                return null;
            }

            possibleNextFromItemReferencesPaths = possibleNextFromItemReferencesPaths.Where(x => x.ParentQueryItem != null);
            // isRoot is true only when searching from an item back to itself with at least two
            // incoming references that have a parent. In that search, a path that hits a
            // parentless reference is not a result.
            var isRoot = possibleNextFromItemReferencesPaths.Count() >= 2 &&
                         startQueryItemRefId.Equals(endQueryItemRefId, StringComparison.Ordinal);
            List<List<QueryReference>> partialSolutions =
                possibleNextFromItemReferencesPaths.Select(reference => new List<QueryReference> { reference }).ToList();

            if (partialSolutions.Count <= 0)
            {
                return null;
            }

            if (refToIgnore == null)
            {
                refToIgnore = new List<string>();
            }

            // possiblePartialSolutions collects the next generation over the whole pass and
            // replaces partialSolutions as soon as it has an entry; the foreach keeps enumerating
            // the old list.
            while (true)
            {
                var possiblePartialSolutions = new List<List<QueryReference>>();
                if (partialSolutions.Count == 0)
                {
                    break;
                }

                foreach (var possibleToItemQueryReferencePath in partialSolutions)
                {
                    var refToCheck = possibleToItemQueryReferencePath.Last();
                    // A path ending in an ignored reference is neither tested as a result nor
                    // extended.
                    bool isRef = refToIgnore.Contains(refToCheck.RefId);
                    if (!isRef)
                    {
                        var queryItem = refToCheck.ParentQueryItem;
                        bool isEndQueryItem = queryItem == null;
                        // In a self-search, reaching a parentless reference skips this path while
                        // others remain. When it is the last path, it is removed and the pass
                        // ends, which empties the list so the method returns null.
                        if (isEndQueryItem && isRoot)
                        {
                            if (partialSolutions.Count != 1)
                            {
                                continue;
                            }

                            partialSolutions.Remove(possibleToItemQueryReferencePath);
                            break;
                        }

                        // A parentless reference, or one whose parent is the end item, ends the
                        // search. A parentless reference when a non-empty end was requested gives
                        // null; with a null end the path is returned, ending with that reference.
                        if (isEndQueryItem || queryItem.RefId == endQueryItemRefId)
                        {
                            return isEndQueryItem && !string.IsNullOrEmpty(endQueryItemRefId) ? null : possibleToItemQueryReferencePath;
                        }

                        // Extensions skip references already on the path, so no path repeats a
                        // reference; each extension copies the path and appends one reference.
                        possiblePartialSolutions.AddRange(queryItem.IncomingReferences
                                                                   .Where(reference => !possibleToItemQueryReferencePath.Contains(reference))
                                                                   .Select(reference =>
                                                                               new List<QueryReference>(possibleToItemQueryReferencePath) { reference }));
                    }

                    if (possiblePartialSolutions.Count > 0)
                    {
                        partialSolutions = possiblePartialSolutions;
                    }

                    // Returns null when the only path ends in an ignored reference and nothing
                    // could be extended.
                    if (possiblePartialSolutions.Count == 0 && partialSolutions.Count == 1 && isRef)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resulting query reference path always include startQueryItemRefId itself to make sure that we don't overpass start item when we have another item referring to it
        /// QBE generates excess level in result query when the item contains a recursive relationship. (This is a known bug) To avoid that we always have at least one item qry_QueryReference
        /// forming our recursive relationship. Even for simple recursion item-rel-bound item when relationship is the Many part 
        /// </summary>
        /// <param name="queryDefinition"></param>
        /// <param name="startQueryItemRefId"></param>
        /// <returns></returns>
        private static List<QueryReference> FindQueryReferencePathRecursion(ParsedQueryDefinition queryDefinition, string startQueryItemRefId)
        {
            // minRefCount 1 makes an item with at most one incoming reference return null straight
            // away; the end equals the start, so a found path closes a cycle.
            return FindQueryReferencePath(queryDefinition, startQueryItemRefId, startQueryItemRefId, minRefCount: 1);
        }

        /// <summary>
        /// Level 0 adds no level-based references, leaving the root reference plus references named
        /// in conditions. Higher levels add the outgoing references of the first entry enumerated
        /// from QueryItemsByRefId, down to level node levels.
        /// </summary>
        private static void PopulateInvolvedQueryReferences(List<QueryReference> involvedQueryReferences, ParsedQueryDefinition parsedQueryDefinition, int level)
        {
            involvedQueryReferences.Add(parsedQueryDefinition.RootQueryReference);
            var keyValuePair = parsedQueryDefinition.QueryItemsByRefId.FirstOrDefault();
            var queryItem = keyValuePair.Value;

            var referenceByLevel = GetReferencesByLevel(parsedQueryDefinition, queryItem.OutgoingReferences, level);
            involvedQueryReferences.AddRange(referenceByLevel);
            CombineConditionRefWithRefByLevel(parsedQueryDefinition, involvedQueryReferences);
        }

        /// <summary>
        /// Iterating a copy lets the original list grow during the loop; new entries need no
        /// re-scan here because GetQueryReferencesFromCondition already follows nested conditions.
        /// A reference is skipped when one with the same RefId is already listed.
        /// </summary>
        private static void CombineConditionRefWithRefByLevel(ParsedQueryDefinition parsedQueryDefinition, List<QueryReference> involvedQueryReferences)
        {
            var references = new List<QueryReference>(involvedQueryReferences);
            references.ForEach(queryReference =>
            {
                var queryReferencesFromCondition = GetQueryReferencesFromCondition(parsedQueryDefinition, queryReference);
                queryReferencesFromCondition.ForEach(reference =>
                {
                    if (!involvedQueryReferences.Exists(x => x.RefId == reference.RefId))
                    {
                        involvedQueryReferences.Add(reference);
                    }
                });
            });
        }

        /// <summary>
        /// When the child item's condition mentions query_reference_path, parses it as XML and
        /// collects the references whose RefId is the text of a query_reference_path element. Their
        /// own conditions are followed first, so nested references come before directly named ones.
        /// The lookup throws KeyNotFoundException when the child item has no condition entry.
        /// </summary>
        private static List<QueryReference> GetQueryReferencesFromCondition(ParsedQueryDefinition parsedQueryDefinition, QueryReference queryReference)
        {
            var resultReferences = new List<QueryReference>();
            var condition = parsedQueryDefinition.QueryItemsConditionsByRefId[queryReference.ChildQueryItem.RefId];
            if (!string.IsNullOrEmpty(condition) && condition.Contains("query_reference_path"))
            {
                var xDocument = XDocument.Parse(condition);
                // descendant-or-self from the document node finds query_reference_path elements at
                // any depth; repeated ids are collapsed.
                var qRefids = xDocument.XPathSelectElements("descendant-or-self::query_reference_path")
                    .Select(x => x.Value).Distinct().ToList();

                var recoursiveQueryReferences = parsedQueryDefinition.QueryReferenceByRefId.Where(x => qRefids.Contains(x.Key)).Select(x => x.Value);
                foreach (var recoursiveQueryReference in recoursiveQueryReferences)
                {
                    var queryReferences = GetQueryReferencesFromCondition(parsedQueryDefinition, recoursiveQueryReference);
                    resultReferences.AddRange(queryReferences);
                }
                resultReferences.AddRange(recoursiveQueryReferences);
            }

            return resultReferences;
        }

        /// <summary>
        /// Collects outgoing references depth-first down to level node levels, spending a level
        /// only when the child item has a node definition. Example: level 1 and A → R → B with a
        /// node only on B adds A→R and R→B, then stops below B.
        /// </summary>
        private static List<QueryReference> GetReferencesByLevel(ParsedQueryDefinition parsedQueryDefinition, IList<QueryReference> outgoingReferences, int level)
        {
            var references = new List<QueryReference>();
            if (level > 0)
            {
                references.AddRange(outgoingReferences);
                foreach (var reference in outgoingReferences)
                {
                    int queryReferenceLevel = parsedQueryDefinition.NodeDefinitionsMapping.ContainsKey(reference.ChildQueryItem.Alias) ? level - 1 : level;
                    List<QueryReference> referencesByLevel = GetReferencesByLevel(parsedQueryDefinition, reference.ChildQueryItem.OutgoingReferences, queryReferenceLevel);
                    references.AddRange(referencesByLevel);
                }
            }

            return references;
        }

        /// <summary>
        /// Collects the nodes and connectors reachable from nodeDefinition in one direction,
        /// descending up to level more node levels beneath the items already found.
        /// </summary>
        private static Tuple<List<GraphNode>, List<GraphConnector>> GetDescendantsByLevel(
            int level,
            bool isDirectionOut,
            GraphNodeDefinition nodeDefinition,
            Item allLevelsItem,
            ParsedQueryDefinition parsedQueryDefinition,
            GraphViewDefinition gvd,
            GraphConnectorDefinition connectorDef,
            bool isRoot = false)
        {
            int nextNodeLevel = level - 1;

            var descendants = Tuple.Create(new List<GraphNode>(), new List<GraphConnector>());
            // The alias is found by the node definition's Id; with no match the key is null and
            // the XPath compares against an empty alias.
            var queryItemAlias = parsedQueryDefinition.NodeDefinitionsMapping.FirstOrDefault(x => x.Value.Id == nodeDefinition.Id).Key;
            string xPath = "Item[@alias='" + queryItemAlias + "']";
            // At the root the alias is matched on allLevelsItem itself. Below it, matches are
            // taken one or two Relationships levels down, which covers an item reached directly or
            // through one intermediate item.
            string fullPath = isRoot
                ? "self::" + xPath
                : "self::Item/Relationships/" + xPath + " | self::Item/Relationships/Item/Relationships/" + xPath;

            Item queryItem = allLevelsItem.getItemsByXPath(fullPath);
            int size = queryItem.getItemCount();
            for (var i = 0; i < size; i++)
            {
                var currentQueryItem = queryItem.getItemByIndex(i);
                var nodes = nodeDefinition.BuildNodes(currentQueryItem, gvd);

                foreach (GraphNode node in nodes)
                {
                    SetNodeConnectors(gvd, node, nodeDefinition, connectorDef, isDirectionOut);
                    // With level above 0 this side's connectors are unfolded below, so the node is
                    // marked AllConnectorsExpanded for it; at level 0 the state is left as
                    // BuildNodes set it.
                    if (level > 0)
                    {
                        if (isDirectionOut)
                            node.connectorsStateOutgoing = GraphNode.ConnectorsStates.AllConnectorsExpanded;
                        else
                            node.connectorsStateIncoming = GraphNode.ConnectorsStates.AllConnectorsExpanded;
                    }

                    descendants.Item1.Add(node);
                    if (level > 0)
                    {
                        // Outgoing walks follow each definition to its TargetNode, incoming walks
                        // to its SourceNode. Connectors are built from the current node toward
                        // that definition, and the walk recurses under the current item with one
                        // level less.
                        var definitions = isDirectionOut ? nodeDefinition.OutgoingConnectors : nodeDefinition.IncomingConnectors;
                        foreach (GraphConnectorDefinition graphConnectorDefinition in definitions)
                        {
                            var targetNode = isDirectionOut ? graphConnectorDefinition.TargetNode : graphConnectorDefinition.SourceNode;
                            descendants.Item2.AddRange(graphConnectorDefinition.BuildConnectors(node, gvd, targetNode).Select(connector => connector));

                            // The connector definition used to reach the child is passed down so
                            // SetNodeConnectors leaves it off the side the child was reached from.
                            var subResult = GetDescendantsByLevel(nextNodeLevel, isDirectionOut, targetNode, currentQueryItem, parsedQueryDefinition, gvd,
                                graphConnectorDefinition);

                            descendants.Item1.AddRange(subResult.Item1);
                            descendants.Item2.AddRange(subResult.Item2);
                        }
                    }
                }
            }

            return descendants;
        }

        /// <summary>
        /// Root nodes (null connectorDefinition) list all connector keys on both sides. Otherwise
        /// the side the node was reached from omits keys whose GraphViewConnectorId equals the
        /// reaching definition's Id: incoming for an outgoing walk, outgoing for an incoming walk.
        /// </summary>
        private static void SetNodeConnectors(GraphViewDefinition gvd, GraphNode node, GraphNodeDefinition nodeDefinition, GraphConnectorDefinition connectorDefinition, bool isDirectionOut)
        {
            if (null == connectorDefinition)
            {
                node.OutgoingConnectors = GetConnectorKeys(gvd, nodeDefinition.OutgoingConnectors);
                node.IncomingConnectors = GetConnectorKeys(gvd, nodeDefinition.IncomingConnectors);
            }
            else
            {
                node.OutgoingConnectors = isDirectionOut
                    ? GetConnectorKeys(gvd, nodeDefinition.OutgoingConnectors)
                    : GetConnectorKeys(gvd, nodeDefinition.OutgoingConnectors).Where(c => c.GraphViewConnectorId != connectorDefinition.Id).ToList();

                node.IncomingConnectors = isDirectionOut
                    ? GetConnectorKeys(gvd, nodeDefinition.IncomingConnectors).Where(c => c.GraphViewConnectorId != connectorDefinition.Id).ToList()
                    : GetConnectorKeys(gvd, nodeDefinition.IncomingConnectors);
            }
        }

        /// <summary>
        /// Merges the two walks into one graph. Both node lists must start with the root node;
        /// First throws InvalidOperationException when either walk found none.
        /// </summary>
        private static Graph GetResultGraph(Tuple<List<GraphNode>, List<GraphConnector>> outDescendants, Tuple<List<GraphNode>, List<GraphConnector>> inDescendants, GraphViewDefinition gvd)
        {
            var resultGraph = new Graph
            {
                Name = gvd.Name,
                GraphViewDefinitionId = gvd.Id
            };
            var inRootNode = inDescendants.Item1.First();
            var outRootNode = outDescendants.Item1.First();
            // More than the root in the incoming walk means incoming connectors were unfolded, so
            // the kept root is marked expanded on that side too.
            if (inDescendants.Item1.Count > 1)
            {
                outRootNode.connectorsStateIncoming = GraphNode.ConnectorsStates.AllConnectorsExpanded;
            }
            // The outgoing walk's root is kept and takes the incoming root's incoming connector
            // keys; the incoming root is removed so it is not merged a second time.
            outRootNode.IncomingConnectors = inRootNode.IncomingConnectors;
            inDescendants.Item1.Remove(inRootNode);
            var nodes = outDescendants.Item1.Concat(inDescendants.Item1);

            // resultKeys grows with each added node. A node whose key is already present has its
            // connector keys merged into the first node with the same ItemId instead of being
            // added.
            var resultKeys = resultGraph.Nodes.Select(node => node.Key).ToList();
            foreach (var node in nodes)
            {
                if (!resultKeys.Contains(node.Key))
                {
                    resultGraph.Nodes.Add(node);
                    resultKeys.Add(node.Key);
                }
                else
                {
                    MergeNodesConnectors(resultGraph.Nodes.First(x => x.Key.ItemId == node.Key.ItemId), node);
                }
            }

            // A connector is added only when no existing one has the same key and the same From
            // and To node keys; ApplyResultToGraph uses the same test.
            outDescendants.Item2.ForEach(connector =>
            {
                if (resultGraph.Connectors.All(existingConnector => !existingConnector.Key.Equals(connector.Key) || !existingConnector.From.Key.Equals(connector.From.Key) ||
                                                                    !existingConnector.To.Key.Equals(connector.To.Key)))
                {
                    resultGraph.Connectors.Add(connector);
                }
            });
            // Incoming-walk connectors have From and To swapped in place, changing the list
            // itself, before the same duplicate test.
            SwitchConnectorsDirection(inDescendants.Item2).ForEach(connector =>
            {
                if (resultGraph.Connectors.All(existingConnector => !existingConnector.Key.Equals(connector.Key) || !existingConnector.From.Key.Equals(connector.From.Key) ||
                                                                    !existingConnector.To.Key.Equals(connector.To.Key)))
                {
                    resultGraph.Connectors.Add(connector);
                }
            });

            return resultGraph;
        }

        /// <summary>
        /// Union keeps nodeA's keys first and drops keys equal under ConnectorKey's equality; both
        /// lists are replaced by new lists.
        /// </summary>
        private static void MergeNodesConnectors(GraphNode nodeA, GraphNode nodeB)
        {
            nodeA.IncomingConnectors = nodeA.IncomingConnectors.Union(nodeB.IncomingConnectors).ToList();
            nodeA.OutgoingConnectors = nodeA.OutgoingConnectors.Union(nodeB.OutgoingConnectors).ToList();
        }

        /// <summary>
        /// Returns the same list it was given, with every connector's ends swapped.
        /// </summary>
        private static List<GraphConnector> SwitchConnectorsDirection(List<GraphConnector> connectors)
        {
            connectors.ForEach(connector =>
            {
                var temp = connector.From;
                connector.From = connector.To;
                connector.To = temp;
            });
            return connectors;
        }

        /// <summary>
        /// One key per connector definition, in the definitions' order.
        /// </summary>
        private static IList<ConnectorKey> GetConnectorKeys(GraphViewDefinition gvd, List<GraphConnectorDefinition> connectors)
        {
            return connectors.ConvertAll(connectorDefinition => connectorDefinition.BuildConnectorKey(gvd));
        }

        /// <summary>
        /// Expands one node of an existing graph, returning its neighbour nodes and the connectors
        /// to them but not the node itself. connectorsToExpand null means every connector and an
        /// empty list means none; otherwise only the listed ones are followed.
        /// </summary>
        public Graph GetDescendantNodes(GraphViewDefinition gvd, NodeKey expandingNodeKey, IList<ConnectorKey> connectorsToExpand)
        {
            var nodeDefinition = gvd.Nodes.FirstOrDefault(definition => definition.Id == expandingNodeKey.GraphViewNodeId);
            var resultGraph = new Graph
            {
                Name = gvd.Name,
                GraphViewDefinitionId = gvd.Id
            };

            if (gvd.QueryDefinition == null)
            {
                if (nodeDefinition == null)
                {
                    nodeDefinition = GraphNodeDefinition.CreateDefault(_serverMethodTypeCompiler, _cacheMethod);
                }

                // Here NodeId must hold exactly one entry, whose key is the item type name; Single
                // throws otherwise.
                string typeToExpand = expandingNodeKey.NodeId.Keys.Single();
                IDictionary<string, string> outgoingConnectors = _dataAccessLayer.GetItemTypeProperties(typeToExpand);
                IDictionary<string, string> incomingConnectors;
                IDictionary<string, HashSet<string>> targetRelationships;
                // incomingConnectors ends up holding the item properties to follow, name to target
                // type. targetRelationships holds the relationship names to follow, each with a
                // set of allowed relationship ids, or null for all.
                if (null == connectorsToExpand)
                {
                    incomingConnectors = outgoingConnectors;
                    targetRelationships = _dataAccessLayer.GetItemTypeRelationships(typeToExpand).ToDictionary(relationship => relationship, relationship => (HashSet<string>)null);
                }
                else if (connectorsToExpand.Count > 0)
                {
                    // Listed keys are sorted by kind. A RelationshipName adds its
                    // RelationshipTypeId to that name's allowed set; a PropertyName copies the
                    // property's target type, and the indexer throws KeyNotFoundException when it
                    // is not an item property of the type.
                    incomingConnectors = new Dictionary<string, string>();
                    targetRelationships = new Dictionary<string, HashSet<string>>();
                    foreach (ConnectorKey connectorKey in connectorsToExpand)
                    {
                        if (!string.IsNullOrEmpty(connectorKey.RelationshipName))
                        {
                            HashSet<string> targetRelationshipIds;
                            if (!targetRelationships.TryGetValue(connectorKey.RelationshipName, out targetRelationshipIds))
                            {
                                targetRelationships[connectorKey.RelationshipName] = targetRelationshipIds = new HashSet<string>();
                            }
                            targetRelationshipIds.Add(connectorKey.RelationshipTypeId);
                        }
                        if (!string.IsNullOrEmpty(connectorKey.PropertyName))
                        {
                            incomingConnectors[connectorKey.PropertyName] = outgoingConnectors[connectorKey.PropertyName];
                        }
                    }
                }
                else
                {
                    // An empty list selects nothing, so the fetch asks for no properties or
                    // relationships and the graph stays empty.
                    incomingConnectors = new Dictionary<string, string>();
                    targetRelationships = new Dictionary<string, HashSet<string>>();
                }

                // targetItemIds groups target ids per item type or relationship name, for one
                // GetNodes call each. connectorTempInfo holds connector definition, key, source
                // and target node keys and relationship items until the targets exist. targetNodes
                // indexes the built targets by item id.
                IDictionary<string, IList<string>> targetItemIds = new Dictionary<string, IList<string>>();
                List<Tuple<GraphConnectorDefinition, ConnectorKey, NodeKey, NodeKey, IList<Item>>> connectorTempInfo = new List<Tuple<GraphConnectorDefinition, ConnectorKey, NodeKey, NodeKey, IList<Item>>>();
                IDictionary<string, GraphNode> targetNodes = new Dictionary<string, GraphNode>();

                // SingleOrDefault gives null when the item is not found, leaving the graph empty,
                // and throws when more than one item comes back.
                Item expandingItem = _dataAccessLayer.GetItems(typeToExpand, expandingNodeKey.ItemId, incomingConnectors.Keys, targetRelationships.Keys).SingleOrDefault();
                if (expandingItem != null)
                {
                    string expandingItemTypeId = expandingItem.getID();
                    // The expanding node is rebuilt only to be the From end of the new connectors;
                    // Single requires BuildNodes to return exactly one node.
                    GraphNode expandingNode = nodeDefinition.BuildNodes(expandingItem, gvd).Single();

                    foreach (var outgoingConnector in incomingConnectors)
                    {
                        string propertyName = outgoingConnector.Key;
                        string targetItemType = outgoingConnector.Value;
                        string propertyValue = expandingItem.getProperty(propertyName);
                        // Properties without a value point nowhere and are skipped; properties
                        // pointing at the same type share one id list.
                        if (string.IsNullOrEmpty(propertyValue))
                            continue;
                        IList<string> targetIds;
                        if (!targetItemIds.TryGetValue(targetItemType, out targetIds))
                        {
                            targetItemIds[targetItemType] = targetIds = new List<string>();
                        }
                        targetIds.Add(propertyValue);

                        // The target node key has an empty GraphViewNodeId; connectors are matched
                        // to built nodes later by ItemId only.
                        var connector = gvd.GetConnectorDefinition(typeToExpand, targetItemType, _serverMethodTypeCompiler, _cacheMethod);
                        connectorTempInfo.Add(
                            Tuple.Create(
                                connector,
                                new ConnectorKey
                                {
                                    ConnectorId = connector.TypeDefinition.GetKey(new Item[0]),
                                    PropertyName = propertyName,
                                    ItemTypeId = expandingItemTypeId
                                },
                                expandingNodeKey,
                                new NodeKey
                                {
                                    NodeId = new Dictionary<string, string> { { targetItemType, propertyValue } },
                                    GraphViewNodeId = string.Empty,
                                    ItemId = propertyValue,
                                    ItemTypeId = _cacheItemType.GetItemTypeId(targetItemType)
                                },
                                (IList<Item>)new Item[] { }));
                    }

                    foreach (var incomingConnector in targetRelationships)
                    {
                        string relationshipName = incomingConnector.Key;
                        Item relationship = expandingItem.getRelationships(relationshipName);
                        for (int i = 0; i < relationship.getItemCount(); i++)
                        {
                            IList<string> targetIds;
                            // The id list for a relationship name is created before the id filter,
                            // so a relationship whose items are all filtered out still gets an
                            // empty list and a GetNodes call with an empty id string.
                            if (!targetItemIds.TryGetValue(relationshipName, out targetIds))
                            {
                                targetItemIds[relationshipName] = targetIds = new List<string>();
                            }

                            Item relationshipType = relationship.getItemByIndex(i);
                            string relationshipTypeId = relationshipType.getID();
                            // A null allowed set accepts every relationship item; otherwise only
                            // listed ids are followed.
                            if (incomingConnector.Value != null && !incomingConnector.Value.Contains(relationshipTypeId))
                                continue;
                            targetIds.Add(relationshipTypeId);

                            var connector = gvd.GetConnectorDefinition(typeToExpand, relationshipName, _serverMethodTypeCompiler, _cacheMethod);
                            connectorTempInfo.Add(
                                Tuple.Create(
                                    connector,
                                    new ConnectorKey
                                    {
                                        ConnectorId = connector.TypeDefinition.GetKey(new[] { relationshipType }),
                                        RelationshipName = relationshipName,
                                        RelationshipTypeId = relationshipTypeId
                                    },
                                    expandingNodeKey,
                                    new NodeKey
                                    {
                                        NodeId = new Dictionary<string, string> { { relationshipName, relationshipTypeId } },
                                        GraphViewNodeId = string.Empty,
                                        ItemId = relationshipTypeId,
                                        ItemTypeId = relationshipType.getAttribute("typeId")
                                    },
                                    (IList<Item>)new[] { relationshipType }));
                        }
                    }

                    // Each group is loaded through GetNodes at level 0, with the relationship name
                    // passed as the item type for relationship groups. This branch runs only
                    // without a query definition, so GetNodes takes its plain mode too.
                    foreach (var targetItemType in targetItemIds)
                    {
                        var allTargetNodes = GetNodes(gvd, targetItemType.Key, string.Join(",", targetItemType.Value));
                        foreach (var node in allTargetNodes.Nodes)
                        {
                            resultGraph.Nodes.Add(node);
                            // Each target node must hold exactly one item for Single; a later node
                            // with the same item id replaces the earlier index entry.
                            targetNodes[node.Items.Single().getID()] = node;
                        }
                    }

                    foreach (var connectorTempInfoTuple in connectorTempInfo)
                    {
                        GraphNode targetNode;
                        // Connectors are made only for targets that GetNodes returned; entries
                        // whose target item was not found are dropped.
                        if (targetNodes.TryGetValue(connectorTempInfoTuple.Item4.ItemId, out targetNode))
                        {
                            resultGraph.Connectors.Add(new GraphConnector(
                                                            connectorTempInfoTuple.Item2,
                                                            expandingNode,
                                                            targetNode,
                                                            connectorTempInfoTuple.Item5,
                                                            connectorTempInfoTuple.Item1));
                        }
                    }
                }
            }
            else
            {
                // Qry definition is turned ON, use qry nav mechanism
                List<GraphConnectorDefinition> inConnectors = new List<GraphConnectorDefinition>();
                List<GraphConnectorDefinition> outConnectors = new List<GraphConnectorDefinition>();
                // Listed keys are matched to the node definition's connector definitions by
                // GraphViewConnectorId. An empty list leaves both lists empty, so nothing is
                // queried and an empty graph is returned.
                if (null == connectorsToExpand)
                {
                    // expand all
                    inConnectors.AddRange(nodeDefinition.IncomingConnectors);
                    outConnectors.AddRange(nodeDefinition.OutgoingConnectors);
                }
                else if (connectorsToExpand.Count > 0)
                {
                    // Expand specified connector
                    var connectorDefinitionIds = new HashSet<string>(connectorsToExpand.Select(connectorKey => connectorKey.GraphViewConnectorId));
                    inConnectors = nodeDefinition.IncomingConnectors.Where(connectorDefinition => connectorDefinitionIds.Contains(connectorDefinition.Id)).ToList();
                    outConnectors = nodeDefinition.OutgoingConnectors.Where(connectorDefinition => connectorDefinitionIds.Contains(connectorDefinition.Id)).ToList();
                }

                //NOTE: BuildConnectors method in connector definition is somewhat poorly designed. It builds incoming connectors from TargetNode, through OutgoingConnectors,
                //      and BuildOutgoingConnectors, through SourceNode. It also doesn't filter out Node into node on its own.
                //      Inheriting this will likely lead to bugs and I strongly recommend rewriting this class and GraphConnectorDefinition to more saner code.
                if (inConnectors.Any() || outConnectors.Any())
                {
                    // select expanding node
                    var parsedQueryDefinition = gvd.QueryDefinition;
                    // mapping holds original to cloned query items, mappingReference original to
                    // cloned references, and aliasesToReplace each GN_ alias to its original. The
                    // results are translated back with these after the query runs.
                    var mapping = new Dictionary<QueryItem, QueryItem>();
                    var aliasesToReplace = new Dictionary<string, string>();
                    QueryItem clonedStartQueryItem = TryGetClonedQueryItem(nodeDefinition.StartQueryItem, mapping, aliasesToReplace);
                    QueryItem clonedEndQueryItem = TryGetClonedQueryItem(nodeDefinition.EndQueryItem, mapping, aliasesToReplace);
                    string internalQueryReferencePath;
                    var mappingReference = new Dictionary<QueryReference, QueryReference>();
                    // A stored internal path is a slash-separated list of reference ref ids, and
                    // each one is cloned and renamed in the path text. Example: r1/r2 becomes
                    // c1/c2 for clones c1 and c2. An unknown ref id makes the
                    // QueryReferenceByRefId indexer throw.
                    if (!string.IsNullOrEmpty(nodeDefinition.InternalQueryReferencePath))
                    {
                        internalQueryReferencePath = nodeDefinition.InternalQueryReferencePath;
                        var refIds = nodeDefinition.InternalQueryReferencePath.Split('/').Select(refId => parsedQueryDefinition.QueryReferenceByRefId[refId]).ToList();
                        foreach (var refId in refIds)
                        {
                            var clonedReference = TryGetClonedQueryReference(refId, mapping, mappingReference, aliasesToReplace);
                            internalQueryReferencePath = internalQueryReferencePath
                                .Replace(refId.RefId, clonedReference.RefId);
                        }
                    }
                    else
                    {
                        internalQueryReferencePath = null;
                        // Without a stored path every start-to-end path is cloned, skipping paths
                        // whose first reference's child is the same item as the last reference's
                        // parent.
                        var pathsFromStartToEnd = ParsedQueryDefinition.FindAllPaths(nodeDefinition.StartQueryItem, nodeDefinition.EndQueryItem);
                        foreach (var path in pathsFromStartToEnd)
                        {
                            if (path.First().ChildQueryItem == path.Last().ParentQueryItem)
                                continue;
                            foreach (var queryReference in path)
                            {
                                TryGetClonedQueryReference(queryReference, mapping, mappingReference, aliasesToReplace);
                            }
                        }
                    }

                    // clone all involved qry_QueryItems and qry_QueryReferences (except recursion)
                    foreach (var query in mapping)
                    {
                        // Each cloned item gets a new reference to the original child of every
                        // outgoing reference that was not cloned, so the cloned part hangs onto
                        // the rest of the original query tree. It is stored under the original
                        // reference so that reference's filter_xml can be copied below.
                        var outgoingQueryReferences = query.Key.OutgoingReferences;
                        foreach (var outgoingRef in outgoingQueryReferences)
                        {
                            QueryReference outQryRef;
                            if (!mappingReference.TryGetValue(outgoingRef, out outQryRef))
                            {
                                outQryRef = new QueryReference
                                {
                                    RefId = Guid.NewGuid().ToString("n"),
                                    ParentQueryItem = query.Value,
                                    ChildQueryItem = outgoingRef.ChildQueryItem,
                                };
                                // The new reference is registered in both items' reference lists
                                // so later path searches over the model can traverse it.
                                outQryRef.ParentQueryItem.OutgoingReferences.Add(outQryRef);
                                outQryRef.ChildQueryItem.IncomingReferences.Add(outQryRef);

                                mappingReference[outgoingRef] = outQryRef;
                            }
                        }
                    }

                    // Each clone becomes a new qry_QueryItem relationship of the query definition
                    // item, with the clone's alias, ref id and item type and the original's select
                    // property names.
                    foreach (var query in mapping)
                    {
                        Item newQueryItem = parsedQueryDefinition.QueryDefinitionItem.newItem("qry_QueryItem");
                        newQueryItem.setProperty("alias", query.Value.Alias);
                        newQueryItem.setProperty("ref_id", query.Value.RefId);
                        newQueryItem.setProperty("item_type", query.Value.ItemTypeId);

                        var relationships = parsedQueryDefinition.QueryItemsMapping[query.Key].getRelationships("qry_QueryItemSelectProperty");
                        for (var i = 0; i < relationships.getItemCount(); i++)
                        {
                            var originalPropertyRel = relationships.getItemByIndex(i);
                            var propertyName = originalPropertyRel.getProperty("property_name");

                            var propertyRel = parsedQueryDefinition.QueryDefinitionItem.newItem("qry_QueryItemSelectProperty");
                            propertyRel.setProperty("property_name", propertyName);
                            newQueryItem.addRelationship(propertyRel);
                        }

                        parsedQueryDefinition.QueryDefinitionItem.addRelationship(newQueryItem);
                        parsedQueryDefinition.QueryItemsMapping[query.Value] = newQueryItem;
                        // The clone gets the original's condition text under its own ref id, where
                        // GetQueryReferencesFromCondition reads it.
                        parsedQueryDefinition.QueryItemsConditionsByRefId.Add(query.Value.RefId,
                            parsedQueryDefinition.QueryItemsConditionsByRefId[query.Key.RefId]);
                    }

                    // Each cloned or linking reference becomes a qry_QueryReference with the
                    // original reference's filter_xml, and enters QueryReferencesMapping so the
                    // pruning loop below sees it.
                    foreach (var queryRef in mappingReference)
                    {
                        Item newQueryRef = parsedQueryDefinition.QueryDefinitionItem.newItem("qry_QueryReference");
                        newQueryRef.setProperty("ref_id", queryRef.Value.RefId);
                        newQueryRef.setProperty("parent_ref_id", queryRef.Value.ParentQueryItem.RefId);
                        newQueryRef.setProperty("child_ref_id", queryRef.Value.ChildQueryItem.RefId);
                        newQueryRef.setProperty("filter_xml", parsedQueryDefinition.QueryReferencesMapping[queryRef.Key].getProperty("filter_xml"));
                        parsedQueryDefinition.QueryDefinitionItem.addRelationship(newQueryRef);
                        parsedQueryDefinition.QueryReferencesMapping[queryRef.Value] = newQueryRef;
                    }

                    // This definition, built on the cloned start and end items and sharing the
                    // original connector definition objects, reads the nodes from the returned
                    // items.
                    var expandingNodeDefinition = new GraphNodeDefinition(nodeDefinition.Id, nodeDefinition.TypeDefinition, nodeDefinition.ViewCardId,
                        clonedStartQueryItem, clonedEndQueryItem, null, internalQueryReferencePath);
                    expandingNodeDefinition.OutgoingConnectors.AddRange(nodeDefinition.OutgoingConnectors);
                    expandingNodeDefinition.IncomingConnectors.AddRange(nodeDefinition.IncomingConnectors);

                    // add missing qry_QueryReference for Root item which is initial
                    parsedQueryDefinition.AddMissingReferencePathProperties();
                    // The root reference is pointed at the cloned start item, so the query starts
                    // from the clone.
                    parsedQueryDefinition.QueryReferencesMapping[parsedQueryDefinition.RootQueryReference]
                        .setProperty("child_ref_id", clonedStartQueryItem.RefId);

                    // Each NodeId entry maps an alias to an item id, and the id filter goes on
                    // that alias's clone. mapping's indexer throws KeyNotFoundException when the
                    // aliased item was not cloned.
                    foreach (KeyValuePair<string, string> nodeId in expandingNodeKey.NodeId)
                    {
                        QueryItem queryItem = parsedQueryDefinition.QueryItemsByAlias[nodeId.Key];
                        QueryItem targetQueryItem = mapping[queryItem];
                        SetIdCondition(parsedQueryDefinition.QueryItemsMapping[targetQueryItem], nodeId.Value);
                    }

                    // Involved are all cloned and linking references, the root reference, and
                    // every path from the cloned start item to each connector definition's far end
                    // item; conditions can add more.
                    var involvedQueryReferences = new List<QueryReference>(mappingReference.Values);
                    involvedQueryReferences.Add(parsedQueryDefinition.RootQueryReference);
                    FindReferencesByConnectors(involvedQueryReferences, expandingNodeDefinition, nodeDefinition.OutgoingConnectors, false);
                    FindReferencesByConnectors(involvedQueryReferences, expandingNodeDefinition, nodeDefinition.IncomingConnectors, true);

                    CombineConditionRefWithRefByLevel(parsedQueryDefinition, involvedQueryReferences);

                    var involvedQueryReferencesSet = new HashSet<QueryReference>(involvedQueryReferences.Distinct());

                    //Remove unnecessary qry_QueryReferences
                    foreach (var qryRef in parsedQueryDefinition.QueryReferencesMapping)
                    {
                        // As in GetNodes, other references are removed from the query definition
                        // item but stay in the mappings. The items added above remain on the query
                        // definition item after this call.
                        if (!involvedQueryReferencesSet.Contains(qryRef.Key))
                        {
                            parsedQueryDefinition.QueryDefinitionItem.removeRelationship(qryRef.Value);
                        }
                    }

                    var resultCollection = _dataAccessLayer.GetItems(parsedQueryDefinition.QueryDefinitionItem);
                    foreach (var rootItem in resultCollection)
                    {
                        // Nodes are built with the cloned definition and their aliases translated
                        // back. The one whose key equals the requested node key is chosen; First
                        // throws when the result holds none.
                        GraphNode rootNode = expandingNodeDefinition.BuildNodes(rootItem, gvd).Select(node => RestoreCorrectItemTypes(node, aliasesToReplace)).First(node => node.Key.Equals(expandingNodeKey));
                        // Clone ref ids in the items' reference path properties are turned back
                        // into the original ids, so they match the original definition again.
                        RestoreOriginalQueryReferencesPaths(rootNode.Items, mappingReference);

                        // Each selected connector definition adds its neighbour nodes and
                        // connectors around the same root node.
                        foreach (var inConnector in inConnectors)
                        {
                            ProcessConnectorDefinition(resultGraph, gvd, inConnector, rootNode, true);
                        }

                        foreach (var outConnector in outConnectors)
                        {
                            ProcessConnectorDefinition(resultGraph, gvd, outConnector, rootNode, false);
                        }
                    }
                }
            }

            return resultGraph;
        }

        /// <summary>
        /// The far node's connector keys are computed once per definition and shared by every child
        /// node it yields. Incoming expansions build connectors toward the definition's SourceNode;
        /// outgoing ones pass null as the target.
        /// </summary>
        private static void ProcessConnectorDefinition(Graph resultGraph, GraphViewDefinition gvd, GraphConnectorDefinition connectorDefinition, GraphNode sourceNode, bool isIncomingExpanding)
        {
            List<ConnectorKey> inConnectors = GetConnectors(gvd, connectorDefinition, isIncomingExpanding, true);
            List<ConnectorKey> outConnectors = GetConnectors(gvd, connectorDefinition, isIncomingExpanding, false);
            var connectors = isIncomingExpanding
                                 ? connectorDefinition.BuildConnectors(sourceNode, gvd, connectorDefinition.SourceNode)
                                 : connectorDefinition.BuildConnectors(sourceNode, gvd, null);
            foreach (GraphConnector connector in connectors)
            {
                ProcessConnector(resultGraph, connector, inConnectors, outConnectors, isIncomingExpanding);
            }
        }

        /// <summary>
        /// The child is the connector's To end. On an incoming expansion the child's outgoing side
        /// leaves out the connector it came through, and the connector is reversed so it runs from
        /// the child to the old From end. On an outgoing expansion the child's incoming side leaves
        /// it out.
        /// </summary>
        private static void ProcessConnector(Graph resultGraph, GraphConnector connector, List<ConnectorKey> inConnectors, List<ConnectorKey> outConnectors, bool isIncomingExpanding)
        {
            var childNode = connector.To;

            if (isIncomingExpanding)
            {
                childNode.IncomingConnectors = inConnectors;
                childNode.OutgoingConnectors = outConnectors.Where(c => c.GraphViewConnectorId != connector.Key.GraphViewConnectorId).ToList();
                SwapConnectorDirection(connector);
            }
            else
            {
                childNode.IncomingConnectors = inConnectors.Where(c => c.GraphViewConnectorId != connector.Key.GraphViewConnectorId).ToList();
                childNode.OutgoingConnectors = outConnectors;
            }

            ApplyResultToGraph(resultGraph, childNode, connector);
        }

        /// <summary>
        /// Adds the node unless one with an equal key is present, then the connector unless one
        /// with the same key and the same From and To keys is present. An existing node is kept as
        /// it is, without the new connector lists.
        /// </summary>
        private static void ApplyResultToGraph(Graph resultGraph, GraphNode childNode, GraphConnector connector)
        {
            if (resultGraph.Nodes.All(node => !node.Key.Equals(childNode.Key)))
            {
                resultGraph.Nodes.Add(childNode);
            }

            if (resultGraph.Connectors.All(existingConnector => !existingConnector.Key.Equals(connector.Key) || !existingConnector.From.Key.Equals(connector.From.Key) ||
                                                                !existingConnector.To.Key.Equals(connector.To.Key)))
            {
                resultGraph.Connectors.Add(connector);
            }
        }

        /// <summary>
        /// For each connector definition, collects every path from the node's start query item to
        /// the far node's end item: the SourceNode's for incoming definitions, the TargetNode's for
        /// outgoing ones.
        /// </summary>
        private static void FindReferencesByConnectors(List<QueryReference> involvedQueryReferences, GraphNodeDefinition startNodeDefinition, List<GraphConnectorDefinition> connectors, bool isIncoming)
        {
            foreach (var outgoingConnector in connectors)
            {
                var referencePaths = ParsedQueryDefinition.FindAllPaths(
                    startNodeDefinition.StartQueryItem,
                    isIncoming ? outgoingConnector.SourceNode.EndQueryItem : outgoingConnector.TargetNode.EndQueryItem);
                foreach (var path in referencePaths)
                {
                    involvedQueryReferences.AddRange(path);
                }
            }
        }

        /// <summary>
        /// Builds keys for the far node definition's connectors (SourceNode when expanding
        /// incoming, TargetNode otherwise), taking its incoming or outgoing list as asked.
        /// </summary>
        private static List<ConnectorKey> GetConnectors(GraphViewDefinition gvd, GraphConnectorDefinition connectorDefinition, bool isIncomingExpanding, bool getIncomingConnectors)
        {
            GraphNodeDefinition toGraphNodeDefinition = isIncomingExpanding ? connectorDefinition.SourceNode : connectorDefinition.TargetNode;
            return (getIncomingConnectors ? toGraphNodeDefinition.IncomingConnectors : toGraphNodeDefinition.OutgoingConnectors).Select(parentConnectorDefinition => parentConnectorDefinition.BuildConnectorKey(gvd))
                .ToList();
        }

        /// <summary>
        /// Swaps the connector's ends in place.
        /// </summary>
        private static void SwapConnectorDirection(GraphConnector connector)
        {
            var temp = connector.From;
            connector.From = connector.To;
            connector.To = temp;
        }

        /// <summary>
        /// Adds an equality test on id to an item's filter_xml. Without a filter the condition is
        /// just that test; otherwise the content of the first condition element, found
        /// case-insensitively, is wrapped in and with it. Example:
        /// &lt;condition&gt;&lt;eq&gt;X&lt;/eq&gt;&lt;/condition&gt; and id 5 give
        /// &lt;condition&gt;&lt;and&gt;&lt;eq&gt;X&lt;/eq&gt;&lt;eq&gt;&lt;constant&gt;5&lt;/constant&gt;&lt;property
        /// name="id" /&gt;&lt;/eq&gt;&lt;/and&gt;&lt;/condition&gt;.
        /// </summary>
        private static void SetIdCondition(Item item, string id)
        {
            var oldCondition = item.getProperty("filter_xml");
            string filterXml;

            if (string.IsNullOrEmpty(oldCondition))
            {
                filterXml = string.Format(CultureInfo.InvariantCulture, "<condition><eq><constant>{0}</constant><property name=\"id\" /></eq></condition>", id);
            }
            else
            {
                // The existing filter must contain <condition> before </condition>; leftPart keeps
                // everything up to the opening tag and rightPart everything from the first closing
                // tag.
                int andValueStart = oldCondition.IndexOf("<condition>", StringComparison.OrdinalIgnoreCase) + "<condition>".Length;
                int andValueStop = oldCondition.IndexOf("</condition>", StringComparison.OrdinalIgnoreCase);

                string leftPart = oldCondition.Remove(andValueStart);
                string andValue = oldCondition.Substring(andValueStart, andValueStop - andValueStart);
                string rightPart = oldCondition.Substring(andValueStop);

                filterXml = string.Format(CultureInfo.InvariantCulture, "{0}<and>{1}<eq><constant>{2}</constant><property name=\"id\" /></eq></and>{3}", leftPart,
                    andValue, id, rightPart);
            }

            item.setProperty("filter_xml", filterXml);
        }

        /// <summary>
        /// Returns the cached clone, or makes one with alias GN_ plus the original alias, a new
        /// 32-digit hex ref id and the same item type, recording the alias pair for
        /// RestoreCorrectItemTypes.
        /// </summary>
        private static QueryItem TryGetClonedQueryItem(QueryItem queryItem, IDictionary<QueryItem, QueryItem> queryItemsCache,
            IDictionary<string, string> aliasesToReplace)
        {
            QueryItem clonedQueryItem;
            if (queryItemsCache.TryGetValue(queryItem, out clonedQueryItem))
                return clonedQueryItem;

            string alias = "GN_" + queryItem.Alias;
            aliasesToReplace[alias] = queryItem.Alias;
            return queryItemsCache[queryItem] = new QueryItem
            {
                Alias = alias,
                RefId = Guid.NewGuid().ToString("N"),
                ItemTypeId = queryItem.ItemTypeId,
            };
        }

        /// <summary>
        /// Clones a reference once, cloning both end items through the same cache, and links the
        /// clone into their reference lists; a repeat call returns the stored clone.
        /// </summary>
        private static QueryReference TryGetClonedQueryReference(QueryReference queryReference, IDictionary<QueryItem, QueryItem> queryItemsCache,
            IDictionary<QueryReference, QueryReference> queryReferencesCache, IDictionary<string, string> aliasesToReplace)
        {
            QueryReference clonedQueryReference;
            if (queryReferencesCache.TryGetValue(queryReference, out clonedQueryReference))
                return clonedQueryReference;

            var parentQueryItem = TryGetClonedQueryItem(queryReference.ParentQueryItem, queryItemsCache, aliasesToReplace);
            var childQueryItem = TryGetClonedQueryItem(queryReference.ChildQueryItem, queryItemsCache, aliasesToReplace);
            clonedQueryReference = new QueryReference
            {
                RefId = Guid.NewGuid().ToString("N"),
                ParentQueryItem = parentQueryItem,
                ChildQueryItem = childQueryItem,
            };
            parentQueryItem.OutgoingReferences.Add(clonedQueryReference);
            childQueryItem.IncomingReferences.Add(clonedQueryReference);
            return queryReferencesCache[queryReference] = clonedQueryReference;
        }

        /// <summary>
        /// Translates GN_ aliases back to the original ones, in the node key's NodeId entries and
        /// in each item's alias attribute, and returns the same node. The keys are rebuilt through
        /// a separate dictionary because a dictionary cannot be changed while it is enumerated; if
        /// two entries map to the same alias, the later value wins.
        /// </summary>
        private static GraphNode RestoreCorrectItemTypes(GraphNode node, IDictionary<string, string> aliasesToReplace)
        {
            string originalAlias;
            var cloneKeyDictionary = new Dictionary<string, string>();
            foreach (var kvp in node.Key.NodeId)
            {
                if (!aliasesToReplace.TryGetValue(kvp.Key, out originalAlias))
                {
                    originalAlias = kvp.Key;
                }

                cloneKeyDictionary[originalAlias] = kvp.Value;
            }

            node.Key.NodeId.Clear();
            foreach (var cloneKeyValue in cloneKeyDictionary)
            {
                node.Key.NodeId[cloneKeyValue.Key] = cloneKeyValue.Value;
            }

            foreach (var item in node.Items)
            {
                if (aliasesToReplace.TryGetValue(item.getAttribute("alias"), out originalAlias))
                {
                    item.setAttribute("alias", originalAlias);
                }
            }

            return node;
        }

        /// <summary>
        /// Replaces every clone ref id with its original in each item's QB_query_reference_path and
        /// QB_query_reference_ref_id, then does the same for all relationship items beneath it,
        /// recursively over the whole tree.
        /// </summary>
        private static void RestoreOriginalQueryReferencesPaths(IList<Item> items, IDictionary<QueryReference, QueryReference> replaceQueryReferences)
        {
            foreach (var item in items)
            {
                var path = item.getProperty("QB_query_reference_path");
                var refId = item.getProperty("QB_query_reference_ref_id");
                // Plain text replacement: each cloned ref id is swapped for the original
                // reference's ref id wherever it occurs in the value.
                foreach (var kvp in replaceQueryReferences)
                {
                    path = path.Replace(kvp.Value.RefId, kvp.Key.RefId);
                    refId = refId.Replace(kvp.Value.RefId, kvp.Key.RefId); // important for recursion connectors
                }
                item.setProperty("QB_query_reference_path", path);
                item.setProperty("QB_query_reference_ref_id", refId);

                var relationships = item.getRelationships();
                var children = new List<Item>();
                for (int i = 0; i < relationships.getItemCount(); i++)
                {
                    children.Add(relationships.getItemByIndex(i));
                }
                RestoreOriginalQueryReferencesPaths(children, replaceQueryReferences);
            }
        }
    }
}
