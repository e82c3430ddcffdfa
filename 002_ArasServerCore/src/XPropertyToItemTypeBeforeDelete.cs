/*
 * Runs before links between ItemTypes and xPropertyDefinitions are deleted. It reads the link rows
 * for all deleted ids from the relationship's table and builds a map from each source ItemType id
 * to the cached PropertyInfo of every xPropertyDefinition being unlinked. The map is stored in
 * request state under the comma-joined deleted ids, where XPropertyToItemTypeAfterDelete reads it
 * once the rows are gone, so this step must run first in the same request. The relationship type
 * comes from the request item's type name, or from its typeId when no type is given.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that executed before delete xpropertyToItemType.
    /// </summary>
    internal class XPropertyToItemTypeBeforeDelete : IInternalMethod
    {
        private readonly ICacheXProperties _cacheXProperties;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IContextState _requestState;

        // constructor.
        public XPropertyToItemTypeBeforeDelete(ICacheXProperties cacheXProperties, ICacheRelationshipType cacheRelationshipType,
                                              IDatabase database, IErrorLookup errorLookup, IContextState requestState)
        {
            _cacheXProperties = cacheXProperties;
            _cacheRelationshipType = cacheRelationshipType;

            _database = database;
            _errorLookup = errorLookup;
            _requestState = requestState;
        }

        public void Main(System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, object eventData)
        {
            var args = (OnBeforeDeleteEventArgs)eventData;

            // Get DOM elemnt.
            System.Xml.XmlElement node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // By default the relationship type is looked up by name; an item with no type
            // attribute falls back to a lookup by its typeId.
            CriteriaForRelationshipType idName = CriteriaForRelationshipType.Name;
            string type = node.GetAttribute("type");
            if (string.IsNullOrEmpty(type))
            {
                idName = CriteriaForRelationshipType.ItemTypeId;
                type = node.GetAttribute("typeId");
            }

            var relShipInfo = _cacheRelationshipType.GetRelTypeInfo(idName, type);
            // All deleted ids go into one parameterized criteria, so a single query returns every
            // link row.
            var citeria = new ItemCriteria(_errorLookup, "id", args.IdList.ToList());
            var parameters = new InnovatorDBCommandParameterCollection(citeria);
            // The table is the one that holds the relationship type's instances, resolved from its
            // InstanceData.
            string expression = string.Format(CultureInfo.InvariantCulture, "SELECT source_id, related_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName(relShipInfo.InstanceData), citeria.SqlClause);
            var sourceIdAndRelatedProperty = new Dictionary<string, List<PropertyInfo>>();
            using (InnovatorDataSet resultData = _database.InnDatabase.ExecuteSelectCommand(expression, parameters))
            {
                // No matching rows throws NotSupportedException, so the delete stops here when
                // none of the links are found.
                if (resultData.Eof)
                {
                    throw new System.NotSupportedException();
                }

                while (!resultData.Eof)
                {
                    string sourceId = (string)resultData["source_id"];
                    string relatedId = (string)resultData["related_id"];
                    // The map is keyed by source_id and keeps every row, so two deleted links of
                    // one source ItemType both have their property removed.
                    if (!sourceIdAndRelatedProperty.TryGetValue(sourceId, out var relatedProperties))
                        sourceIdAndRelatedProperty[sourceId] = relatedProperties = new List<PropertyInfo>();
                    // First() throws if the cache has no entry for the related id.
                    relatedProperties.Add(_cacheXProperties.GetXProperties(new List<string> { relatedId }).First().Value);
                    resultData.MoveNext();
                }
            }

            // The key is the ids joined by commas in event order; the after-delete handler must
            // build the same key to find the map.
            _requestState.Add(string.Join(",", args.IdList), sourceIdAndRelatedProperty);
        }
    }
}
