/*
 * Finds, for a comma-separated list of ids, the items linked to them through each cached
 * enterprise-search configuration that matches the requested root type and indexed type, and
 * writes them into the SOAP result. Main merges the rows that GetItemIds returns for each
 * configuration into one sorted map. FillResult then emits one Item per key, with a child element
 * for each linked id. Subclasses set the direction: GetCriteriaTableAlias picks the table the
 * input ids filter, ArrangeIds picks which of a row's root and indexed ids is the map key and
 * which is the child value, and GetLinkedItemTagName names the child element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal abstract class EnterpriseSearchGetLinkedHandler : IInternalMethod
    {
        private readonly ICacheEnterpriseSearch _cacheEnterpriseSearch;
        private readonly Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;
        
        /// <summary>
        /// Database handle taken from the injected IDatabase once, at construction; Main passes it
        /// to GetItemIds.
        /// </summary>
        protected readonly InnovatorDatabase Database;

        protected EnterpriseSearchGetLinkedHandler(ICacheEnterpriseSearch cacheEnterpriseSearch, IDatabase database, Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
        {
            this._cacheEnterpriseSearch = cacheEnterpriseSearch;
            this.Database = database.InnDatabase;
            _errorLookup = errorLookup;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var rootTypeName = BaseXml.GetNodeElement(requestNode, "rootType");
            var indexedTypeName = BaseXml.GetNodeElement(requestNode, "indexedType");
            var idList = BaseXml.GetNodeElement(requestNode, "idlist");
            var fileType = BaseXml.GetNodeElement(requestNode, "file_type");
            var maxFileSize = BaseXml.GetNodeElement(requestNode, "max_file_size");
            
            // Counts matching configurations, not rows. A configuration that matches but returns
            // no rows still counts, so an empty result is valid; the error is raised only when no
            // configuration matches at all.
            var foundConfigurationCount = 0;
            // Keyed by the id that ArrangeIds puts first. The SortedDictionary orders the output
            // Items by the default string comparer, whichever configuration produced them.
            IDictionary<string, List<EnterpriseSearchLinkedObject>> ids = new SortedDictionary<string, List<EnterpriseSearchLinkedObject>>();
            
            // Type names are compared with ordinal equality, so the request must use the exact
            // case of the cached names.
            foreach (var parentConfiguration in this._cacheEnterpriseSearch.GetIndexedConfigurations().Where(c => c.RootType.Name == rootTypeName))
            {
                foreach (var configuration in parentConfiguration.AllIndexedConfigurations.Where(c => c.IndexedType.Name == indexedTypeName))
                {
                    var configurationIds = this.GetItemIds(this.Database, configuration, idList, fileType, maxFileSize);

                    foreach (var pair in configurationIds)
                    {
                        List<EnterpriseSearchLinkedObject> values;

                        // Merges results across configurations. If the key is already present, the
                        // new rows are appended; otherwise the list from GetItemIds is taken over
                        // as it is. A link found by two configurations is kept twice, so the same
                        // child element can appear twice.
                        if (ids.TryGetValue(pair.Key, out values))
                        {
                            values.AddRange(pair.Value);
                        }
                        else
                        {
                            ids[pair.Key] = pair.Value;
                        }
                    }

                    foundConfigurationCount++;
                }
            }

            // Raised only when no pair of root configuration and nested configuration matched both
            // names.
            if (foundConfigurationCount == 0)
            {
                throw new InconsistentEsConfigException(
                    string.Format(
                    CultureInfo.InvariantCulture, 
                    "No indexed configurations of \"{0}\" indexed type and \"{1}\" root type is found.",
                    indexedTypeName, rootTypeName));
            }

            this.FillResult(outDom, ids, this.GetLinkedItemTagName());
        }

        protected abstract string GetCriteriaTableAlias();

        protected abstract KeyValuePair<string, string> ArrangeIds(string rootId, string indexedId);

        protected abstract string GetLinkedItemTagName();

        /// <summary>
        /// Expects the document to already hold a SOAP result node. For each key in map order it
        /// writes an Item with id equal to the key. Inside it writes the entries sorted by
        /// IndexedId, each as an element named linkedItemTagName whose text is that id, plus any
        /// attributes from SetAdditionalAttributes.
        /// </summary>
        internal void FillResult(XmlDocument document, IDictionary<string, List<EnterpriseSearchLinkedObject>> ids, string linkedItemTagName)
        {
            var resultNode = Soap.GetResultNodeFromResponse(document);

            foreach (var pair in ids)
            {
                var outputNode = document.CreateElement("Item");

                outputNode.SetAttribute("id", pair.Key);

                foreach (var entry in pair.Value.OrderBy(p => p.IndexedId))
                {
                    var linkedId = entry.IndexedId;
                    var linkedItemNode = document.CreateElement(linkedItemTagName);
                    linkedItemNode.InnerText = linkedId;
                    SetAdditionalAttributes(entry, linkedItemNode);
                    outputNode.AppendChild(linkedItemNode);
                }

                resultNode.AppendChild(outputNode);
            }
        }

         /// <summary>
         /// One linked row. IndexedId holds whichever id ArrangeIds chose as the value, which is
         /// the root id in the roots handler. The dates are null when the column is DBNull.
         /// FileType and VaultId are filled only for File configurations.
         /// </summary>
         internal class EnterpriseSearchLinkedObject
        {
            public string IndexedId { get; set; }

            public DateTime? IndexedOn { get; set; }
            
            public DateTime? ModifiedOn { get; set; }
            
            public string FileType { get; set; }

            public string VaultId { get; set; }
        }

        /// <summary>
        /// Runs the configuration's discovery-path query once and groups the rows by the key that
        /// ArrangeIds returns. Three filters apply: the id list, on the alias given by
        /// GetCriteriaTableAlias; an optional file_type list; and an optional file size limit.
        /// </summary>
        protected IDictionary<string, List<EnterpriseSearchLinkedObject>> GetItemIds(InnovatorDatabase database, ItemTypeConfiguration configuration, string idsString, string fileType, string maxFileSize)
        {
            IDictionary<string, List<EnterpriseSearchLinkedObject>> result = new SortedDictionary<string, List<EnterpriseSearchLinkedObject>>();
            // Ids are split on commas without trimming, so "a, b" gives " b" with a leading space.
            var ids = idsString.Split(',').ToList();
            ItemCriteria fileTypeCriteria = null;

            if (!string.IsNullOrEmpty(fileType))
            {
                // A comma-separated file_type value becomes a criteria on the indexed table's
                // file_type column. It is renamed to @file_type_value, the same name that is bound
                // below.
                fileTypeCriteria = new ItemCriteria(_errorLookup, $"[{ParsedDiscoveryPath.IndexedTableAlias}].file_type", fileType.Split(','));
                fileTypeCriteria.ParamName = "@file_type_value";
            }

            string fileSizeCriteria = null;
            // The size filter is added only when max_file_size parses as an int; a value such as
            // "10MB" drops the filter without an error. When the filter is used, the parameter is
            // bound with the original text.
            if (!string.IsNullOrEmpty(maxFileSize) && int.TryParse(maxFileSize, out _))
            {
                fileSizeCriteria = $"[{ParsedDiscoveryPath.IndexedTableAlias}].file_size <= @max_size_value";
            }

            // An ordinal match on the indexed type name decides whether the file_type and vault_id
            // columns are read for each row.
            var isFile = string.Equals("File", configuration.IndexedType.Name, StringComparison.Ordinal);

            var initialCriteria = new ItemCriteria(_errorLookup, $"{GetCriteriaTableAlias()}.[ID]", ids);

            var resultQuery = configuration.DiscoveryPath.GetItemsQuery(database, initialCriteria, fileTypeCriteria, fileSizeCriteria);
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add(initialCriteria.ParamName, InnovatorDataType.string_, initialCriteria.ParamValue);
            
            if (fileTypeCriteria != null)
            {
                parameters.Add(fileTypeCriteria.ParamName, InnovatorDataType.string_, fileTypeCriteria.ParamValue);
            }
            
            if (fileSizeCriteria != null)
            {
                parameters.Add("@max_size_value", InnovatorDataType.string_, maxFileSize);
            }
            

            var resultDataSet = database.ExecuteSelectCommand(resultQuery.ToString(), parameters);

            while (!resultDataSet.Eof)
            {
                var rootId = (string)resultDataSet["root_id"];
                var indexedId = (string)resultDataSet["indexed_id"];

                var arrangedIds = this.ArrangeIds(rootId, indexedId);

                List<EnterpriseSearchLinkedObject> values;
                if (!result.TryGetValue(arrangedIds.Key, out values))
                {
                    result[arrangedIds.Key] = values = new List<EnterpriseSearchLinkedObject>();
                }

                var linkedObject = AssignValuesToFields(resultDataSet, isFile);
                linkedObject.IndexedId = arrangedIds.Value;
                values.Add(linkedObject);
                
                resultDataSet.MoveNext();
            }

            return result;
        }
        
        /// <summary>
        /// DBNull dates become null. A DBNull file_type or vault_id becomes an empty string, which
        /// SetAdditionalAttributes then leaves out.
        /// </summary>
        private static EnterpriseSearchLinkedObject AssignValuesToFields(Server.Core.Abstractions.Internal.IInnovatorDataSet resultDataSet, bool isFile)
        {
            var result = new EnterpriseSearchLinkedObject
            {
                IndexedOn = resultDataSet["indexed_on"] is DBNull
                            ? default(DateTime?)
                            : (DateTime)resultDataSet["indexed_on"],
                ModifiedOn = resultDataSet["modified_on"] is DBNull
                            ? default(DateTime?)
                            : (DateTime)resultDataSet["modified_on"],
            };

            if (isFile)
            {
                result.FileType = resultDataSet["file_type"] is DBNull ? string.Empty : (string)resultDataSet["file_type"];
                result.VaultId = resultDataSet["vault_id"] is DBNull ? string.Empty : (string)resultDataSet["vault_id"];
            }

            return result;
        }

        /// <summary>
        /// Adds the file_type and vault_id attributes only when they are non-empty, so rows from
        /// non-File configurations produce plain elements. Overridable so other attributes can be
        /// added.
        /// </summary>
        protected virtual void SetAdditionalAttributes(EnterpriseSearchLinkedObject linkedObject, XmlElement linkedItemNode)
        {
            var fileType = linkedObject.FileType;
            if (!string.IsNullOrEmpty(fileType))
            {
                linkedItemNode.SetAttribute("file_type", fileType);
            }

            var vault = linkedObject.VaultId;
            if (!string.IsNullOrEmpty(vault))
            {
                linkedItemNode.SetAttribute("vault_id", vault);
            }
        }
    }
}
