using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core
{
    /// <summary>
    /// Follows the repeat property of the repeat relationship as saved: the item each relationship
    /// points to is the one nested beneath it. Subclasses choose another generation of that item
    /// through ResolveIds, or fetch the items in another way.
    /// </summary>
    internal class LegacyGetItemRepeatConfigStrategy : IGetItemRepeatConfigStrategy
    {
        private readonly IDatabase _database;

        /// <summary>
        /// Saved id of a repeated item to the id of the generation that is nested in its place;
        /// ids missing here are nested as saved.
        /// </summary>
        private readonly Dictionary<string, string> _resolvedIds = new Dictionary<string, string>();

        internal LegacyGetItemRepeatConfigStrategy(
            IDatabase database,
            IGetItem getItem,
            IErrorLookup errorLookup,
            XmlElement itemDom,
            IEnumerable<string> rootItemIdList,
            ItemTypeInfo rootItemType,
            string repeatPropertyName,
            ItemTypeInfo repeatItemType,
            int repeatTimes)
        {
            _database = database;
            GetItem = getItem;
            ItemElement = itemDom;
            RootIdsList = rootItemIdList.ToList();
            RootItemType = rootItemType;
            RepeatPropertyName = repeatPropertyName;
            RepeatItemType = repeatItemType;
        }

        protected IGetItem GetItem { get; }

        /// <summary>
        /// The request item, with the repeat relationship beneath its Relationships.
        /// </summary>
        protected XmlElement ItemElement { get; }

        protected List<string> RootIdsList { get; }

        /// <summary>
        /// The type of the root items and of every repeated item.
        /// </summary>
        protected ItemTypeInfo RootItemType { get; }

        protected string RepeatPropertyName { get; }

        /// <summary>
        /// The relationship type whose repeat property points to the next level.
        /// </summary>
        protected ItemTypeInfo RepeatItemType { get; }

        protected IInnovatorDatabase InnDatabase => _database.InnDatabase;

        /// <summary>
        /// Maps each item, level by level from the roots, to the items its repeat relationships
        /// point to, down to repeatTimes levels; an item reached twice is followed once.
        /// </summary>
        public IDictionary GetDictionaryOfItemDependencies(int repeatTimes)
        {
            var dependencies = new Dictionary<string, List<string>>();
            List<string> level = RootIdsList.Distinct().ToList();
            for (int i = 0; i < repeatTimes && level.Count > 0; i++)
            {
                Dictionary<string, List<string>> children = GetRepeatedIds(level);
                var nextLevel = new List<string>();
                foreach (string parentId in level)
                {
                    List<string> parentChildren = children.TryGetValue(parentId, out var found) ? found : new List<string>();
                    dependencies[parentId] = parentChildren;
                    nextLevel.AddRange(parentChildren.Where(childId => !dependencies.ContainsKey(childId) && !nextLevel.Contains(childId)));
                }

                level = nextLevel;
            }

            // The items of the last level are fetched but not followed.
            foreach (string leafId in level.Where(leafId => !dependencies.ContainsKey(leafId)))
            {
                dependencies[leafId] = new List<string>();
            }

            return dependencies;
        }

        public List<string> GetFlatIDListOfItemDependencies(IDictionary dependencyDictionary)
        {
            return dependencyDictionary.Keys.Cast<string>().ToList();
        }

        /// <summary>
        /// One query with the request item as template, for all ids at once.
        /// </summary>
        public virtual XmlDocument GetItemsForStructure(List<string> idList)
        {
            XmlDocument query = BaseXml.CreateNewXMLDocument();
            query.AppendChild(query.ImportNode(ItemElement, true));
            query.DocumentElement.RemoveAttribute("id");
            query.DocumentElement.RemoveAttribute("idlist");
            XmlItem.SetItemProperty(query.DocumentElement, "id", string.Join(",", idList));
            XmlItem.SetItemPropertyAttribute(query.DocumentElement, "id", "condition", "in");
            var resultDom = BaseXml.CreateNewXMLDocument();
            GetItem.GetItem(query, resultDom);
            return resultDom;
        }

        /// <summary>
        /// Puts, in the repeat property of each relationship of rootElement, a copy of the item it
        /// points to, and goes on beneath that copy until repeatTimes levels are nested. An item
        /// already nested under this root is not nested again, so a cycle ends.
        /// </summary>
        public void BuildItemStructure(IDictionary queryOutDictionary, XmlElement rootElement, IDictionary dependencyDictionary, int repeatTimes, List<string> visitedItemIDs)
        {
            visitedItemIDs.Add(rootElement.GetAttribute("id"));
            if (repeatTimes <= 0)
            {
                return;
            }

            foreach (XmlElement relationship in rootElement.SelectNodes("Relationships/Item"))
            {
                if (!(relationship.SelectSingleNode(RepeatPropertyName) is XmlElement repeatProperty))
                {
                    continue;
                }

                string savedId = repeatProperty.SelectSingleNode("Item") is XmlElement savedItem ? savedItem.GetAttribute("id") : repeatProperty.InnerText;
                string childId = _resolvedIds.TryGetValue(savedId, out var resolvedId) ? resolvedId : savedId;
                if (visitedItemIDs.Contains(childId) || !(queryOutDictionary[childId] is XmlElement child))
                {
                    continue;
                }

                var childClone = (XmlElement)relationship.OwnerDocument.ImportNode(child, true);
                repeatProperty.InnerXml = string.Empty;
                repeatProperty.AppendChild(childClone);
                BuildItemStructure(queryOutDictionary, childClone, dependencyDictionary, repeatTimes - 1, visitedItemIDs);
            }
        }

        /// <summary>
        /// Gives, for each saved id that another generation stands for, the id of that generation.
        /// </summary>
        protected virtual IDictionary<string, string> ResolveIds(IEnumerable<string> savedIds)
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads the repeat property of the repeat relationships of the given items, resolved to the
        /// generation this strategy nests.
        /// </summary>
        private Dictionary<string, List<string>> GetRepeatedIds(List<string> sourceIds)
        {
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@itemIds", InnovatorDataType.text_, string.Join(",", sourceIds));
            string sql = "SELECT [SOURCE_ID], " + InnDatabase.QuoteName(RepeatPropertyName) + " [REPEAT_ID] FROM "
                + InnDatabase.GetTableName(RepeatItemType) + " WHERE [SOURCE_ID] IN (SELECT id FROM GenerateTableOfIDs(@itemIds))";
            var savedChildren = new List<(string SourceId, string SavedId)>();
            IInnovatorDataSet rows = InnDatabase.ExecuteSelectCommand(sql, parameters);
            foreach (IInnovatorDataSet row in rows.Enumerate())
            {
                string repeatId = row.GetValue<string>("REPEAT_ID");
                if (!string.IsNullOrEmpty(repeatId))
                {
                    savedChildren.Add((row.GetValue<string>("SOURCE_ID"), repeatId));
                }
            }

            if (savedChildren.Count > 0)
            {
                foreach (var resolved in ResolveIds(savedChildren.Select(child => child.SavedId).Distinct()))
                {
                    _resolvedIds[resolved.Key] = resolved.Value;
                }
            }

            var result = new Dictionary<string, List<string>>();
            foreach (var (sourceId, savedId) in savedChildren)
            {
                string childId = _resolvedIds.TryGetValue(savedId, out var resolvedId) ? resolvedId : savedId;
                if (!result.TryGetValue(sourceId, out var children))
                {
                    children = new List<string>();
                    result.Add(sourceId, children);
                }

                if (!children.Contains(childId))
                {
                    children.Add(childId);
                }
            }

            return result;
        }
    }
}
