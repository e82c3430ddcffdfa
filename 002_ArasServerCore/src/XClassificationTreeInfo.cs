/*
 * Represents one classification tree: its settings, the ids of its classes, and a hierarchy built
 * lazily from the JSON edge list in ClassificationHierarchy. GetParsedHierarchy turns the edges
 * into a dictionary from class Id to parent Id and child Ids, and caches it under a lock on the
 * instance. GetRootClassId, GetSelfAndParentClasses and GetChildClassesAndSelf read that
 * dictionary and resolve Ids to XClassInfo through the cache. The JSON edges name classes by
 * RefId, which is matched against the classes from GetXClasses.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class XClassificationTreeInfo
    {
        /// <summary>
        /// Stays null until a parse succeeds. This field and _rootClassId are written only while
        /// lock(this) is held.
        /// </summary>
        private Dictionary<string, XClassificationTreeHierarchy>? _parsedHierarchy;
        private string? _rootClassId;

        /// <summary>
        /// The two flags are true only for the string "1" and default to "0". The hierarchy
        /// defaults to an empty string, which parses to an empty hierarchy. AllowedItemTypes and
        /// XClassIds start empty.
        /// </summary>
        internal static XClassificationTreeInfo Create(IInnovatorDataSet rs)
        {
            var classificationTreeId = (string)rs["id"]!;
            var classificationTreeName = (string)rs["name"]!;
            var classificationTreeLabel = (string)rs["label", null]!;
            var itemNumber = (string)rs["item_number"]!;
            var classificationHierarchy = (string)rs["classification_hierarchy", string.Empty]!;
            var selectOnlySingleClass = (string)rs["select_only_single_class", "0"]! == "1";
            var selectOnlyLeafClass = (string)rs["select_only_leaf_class", "0"]! == "1";
            var allowedItemTypes = new List<XClassificationTreeItemType>();
            var xClassIds = new List<string>();

            return new XClassificationTreeInfo(
                classificationTreeId,
                classificationTreeName,
                classificationTreeLabel,
                itemNumber,
                classificationHierarchy,
                selectOnlySingleClass,
                selectOnlyLeafClass,
                allowedItemTypes,
                xClassIds
            );
        }

        /// <summary>
        /// Null list arguments become empty lists.
        /// </summary>
        internal XClassificationTreeInfo(
            string id,
            string name,
            string label,
            string itemNumber,
            string classificationHierarchy,
            bool selectOnlySingleClass,
            bool selectOnlyLeafClass,
            List<XClassificationTreeItemType> allowedItemTypes,
            List<string> xClassIds)
        {
            Id = id;
            Name = name;
            Label = label;
            ItemNumber = itemNumber;
            ClassificationHierarchy = classificationHierarchy;
            SelectOnlySingleClass = selectOnlySingleClass;
            SelectOnlyLeafClass = selectOnlyLeafClass;
            AllowedItemTypes = allowedItemTypes ?? new List<XClassificationTreeItemType>();
            XClassIds = xClassIds ?? new List<string>();
        }

        internal string Id { get; }
        internal string Name { get; }
        internal string? Label { get; }
        internal string? ItemNumber { get; }
        internal string ClassificationHierarchy { get; }
        internal bool SelectOnlySingleClass { get; }
        internal bool SelectOnlyLeafClass { get; }
        internal List<XClassificationTreeItemType> AllowedItemTypes { get; }
        internal List<string> XClassIds { get; }

        /// <summary>
        /// Example: the edges [{toRefId:A}, {fromRefId:A,toRefId:B}, {fromRefId:A,toRefId:C}] give
        /// root A, with A having children B and C, and B and C each having parent A. The entries
        /// are keyed by the classes' Ids, not their RefIds. An empty ClassificationHierarchy yields
        /// an empty dictionary and no root id.
        /// </summary>
        internal Dictionary<string, XClassificationTreeHierarchy> GetParsedHierarchy(ICacheXProperties cache)
        {
            lock (this)
            {
                if (_parsedHierarchy is not null)
                {
                    return _parsedHierarchy;
                }

                // The dictionary is assigned before parsing and cleared again if parsing throws,
                // so later calls try again instead of returning a partly filled dictionary.
                _parsedHierarchy = new Dictionary<string, XClassificationTreeHierarchy>();
                try
                {
                    var xClasses = GetXClasses(cache);

                    if (!string.IsNullOrEmpty(ClassificationHierarchy))
                    {
                        JArray parsedClassificationHierarchyEdges = (JArray)JsonConvert.DeserializeObject(ClassificationHierarchy);
                        // The root edge is the one without fromRefId. First throws if there is no
                        // such edge or no class carries its toRefId, and the catch then resets
                        // both fields.
                        JToken rootEdge = parsedClassificationHierarchyEdges.First(x => x["fromRefId"] == null);
                        var edgeDictionaryByFromRefId = ParseEdgeArrayToEdgeFromRefIdDictionary(parsedClassificationHierarchyEdges);
                        XClassInfo rootXClassInfo = xClasses.First(xClass => xClass.RefId == rootEdge["toRefId"].ToString());
                        //unsafe-comparison
                        // this means that all classification data for this schema not loaded or wrongly loaded
                        // validate data before calling Create method
                        _rootClassId = rootXClassInfo.Id;
                        // Only classes reachable from the root get an entry; a class in XClassIds
                        // that no edge reaches is left out.
                        ParseClassificationHierarchy(rootXClassInfo, null, edgeDictionaryByFromRefId, xClasses);
                    }
                }
                catch
                {
                    _parsedHierarchy = null;
                    _rootClassId = null;
                    throw;
                }

                return _parsedHierarchy;
            }
        }

        /// <summary>
        /// Groups the edges by their fromRefId text, so each parent's child edges take one lookup.
        /// The root edge has no fromRefId and is skipped.
        /// </summary>
        private static IDictionary<string, IList<JToken>> ParseEdgeArrayToEdgeFromRefIdDictionary(JArray edgeArray)
        {
            IDictionary<string, IList<JToken>> edgeDictionaryByFromRefId = new Dictionary<string, IList<JToken>>();
            foreach (var edge in edgeArray)
            {
                var fromRefId = edge["fromRefId"];
                if (fromRefId is not null)
                {
                    var fromRefIdString = fromRefId.ToString();
                    if (!edgeDictionaryByFromRefId.ContainsKey(fromRefIdString))
                    {
                        edgeDictionaryByFromRefId[fromRefIdString] = new List<JToken>();
                    }
                    edgeDictionaryByFromRefId[fromRefIdString].Add(edge);
                }
            }
            return edgeDictionaryByFromRefId;
        }

        /// <summary>
        /// Works depth-first: it records the class with its parent's Id, then adds as children the
        /// tree classes whose RefId is a toRefId of this class's edges, and recurses into each.
        /// Children follow the order of treeClasses, not the edge order. A class reached twice
        /// makes Dictionary.Add throw, and GetParsedHierarchy then discards the whole parse.
        /// </summary>
        private void ParseClassificationHierarchy(
            XClassInfo currentXClass,
            XClassInfo? parentXClass,
            IDictionary<string, IList<JToken>> edgeDictionaryByFromRefId,
            ICollection<XClassInfo> treeClasses)
        {
            _parsedHierarchy.Add(currentXClass.Id, new XClassificationTreeHierarchy(currentXClass.Id, parentXClass?.Id));

            if (edgeDictionaryByFromRefId.ContainsKey(currentXClass.RefId))
            {
                var edges = edgeDictionaryByFromRefId[currentXClass.RefId];
                var childRefIds = edges.Select(edge => edge["toRefId"].ToString());
                foreach (XClassInfo childClasses in treeClasses.Where(xClass => childRefIds.Contains(xClass.RefId)))
                {
                    _parsedHierarchy[currentXClass.Id].ChildClassesIds.Add(childClasses.Id);
                    ParseClassificationHierarchy(childClasses, currentXClass, edgeDictionaryByFromRefId, treeClasses);
                }
            }
        }

        /// <summary>
        /// Asks the cache on every call; the list follows the order of the returned dictionary's
        /// values.
        /// </summary>
        internal List<XClassInfo> GetXClasses(ICacheXProperties cache)
        {
            return cache.GetXClasses(XClassIds).Values.ToList();
        }

        /// <summary>
        /// Gets the root class' id
        /// </summary>
        internal string? GetRootClassId(ICacheXProperties cache)
        {
            // Calling GetParsedHierarchy while holding the lock works because C# locks are
            // re-entrant on the same thread. The result is null when the hierarchy is empty.
            lock (this)
            {
                if (_parsedHierarchy is null)
                {
                    GetParsedHierarchy(cache);
                }

                return _rootClassId;
            }
        }

        /// <summary>
        /// Gets the parent classes and self classes from the given class to root class.
        /// </summary>
        internal List<XClassInfo> GetSelfAndParentClasses(string classId, ICacheXProperties cache)
        {
            // Example: with Root > A > B, calling this for B yields [B, A, Root] and stops at the
            // root's null parent. An id absent from the hierarchy yields an empty list, and each
            // step makes one cache lookup.
            var parsedHierarchy = GetParsedHierarchy(cache);
            var selfAndParentClasses = new List<XClassInfo>();

            string? classIdToProcess = classId;
            while(classIdToProcess is not null && parsedHierarchy.ContainsKey(classIdToProcess))
            {
                selfAndParentClasses.Add(cache.GetXClasses(new[] { classIdToProcess }).First().Value);
                classIdToProcess = parsedHierarchy[classIdToProcess].ParentClassId;
            }

            return selfAndParentClasses;
        }

        internal string GetPath(string classId, ICacheXProperties cache)
        {
            var xClassInfo = cache.GetXClassInfo(classId);

            if (string.Equals(xClassInfo.Name, Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return "/" + Name;
            }

            return string.Format(CultureInfo.InvariantCulture, "/{0}/*/{1}", Name, xClassInfo.Name);
        }

        internal List<XClassInfo> GetChildClassesAndSelf(string classId, ICacheXProperties cache)
        {
            var parsedHierarchy = GetParsedHierarchy(cache);
            var childClassesIdsAndSelf = GetChildClassesIdsAndSelf(classId, parsedHierarchy);

            return cache.GetXClasses(childClassesIdsAndSelf).Values.ToList();
        }

        /// <summary>
        /// Gets the child classes from the source classificationTree that include given classId.
        /// </summary>
        internal ICollection<string> GetChildClassesIdsAndSelf(string classId, Dictionary<string, XClassificationTreeHierarchy> treeHierarchy)
        {
            var childClasses = new List<string>{ classId};

            if (treeHierarchy.ContainsKey(classId))
            {
                foreach (var childClassId in treeHierarchy[classId].ChildClassesIds)
                {
                    childClasses.AddRange(GetChildClassesIdsAndSelf(childClassId, treeHierarchy));
                }
            }

            return childClasses;
        }

        /// <summary>
        /// Falls back to Name when no label was loaded.
        /// </summary>
        internal string GetLabelToDisplay()
        {
            return Label ?? Name;
        }
    }
}
