/*
 * Counts the items that indexing would cover for one root type and one indexed type, and returns
 * the total as the SOAP result. Main validates both request values, then
 * GetItemsCountInConfiguration takes the first cached configuration whose root type matches
 * case-insensitively and builds a COUNT(DISTINCT) query. For the indexed type File it joins one
 * subquery per file configuration whose extensions match known file types; otherwise it builds a
 * single query for the matching item configuration. The File branch also fills a map of parameter
 * names to quoted file type id lists, which ExecuteSqlForItemsCountInConfiguration binds before
 * summing the count column over all rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class EnterpriseSearchGetTotalCountToIndexHandler : IInternalMethod
    {       
        private class InputParameters
        {
            public string RootItemType { get; set; }
            public string IndexedItemType { get; set; }
        }

        private readonly ICacheEnterpriseSearch _cacheEnterpriseSearch;
        private readonly ICacheFileType _cacheFileType;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Alias of the count column in every generated query; the execution step reads it from
        /// each row and adds the values.
        /// </summary>
        private const string ResultColumnName = "ITEMS_COUNT";
        private const string NoIndexConfigurationErrorPatern = "There is no Indexed Configuration for the '{0}' root ItemType and the '{1}' related ItemType.";
        private const string PropertyIsNotSetErrorPattern = "The property '{0}' has invalid value or is not set.";
        private const string RootTypeParameterName = "rootType";
        private const string IndexedTypeParameterName = "indexedType";

        public EnterpriseSearchGetTotalCountToIndexHandler(ICacheEnterpriseSearch cacheEnterpriseSearch, ICacheFileType cacheFileType, IDatabase database, Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
        {
            this._cacheEnterpriseSearch = cacheEnterpriseSearch;
            this._cacheFileType = cacheFileType;
            this._database = database;
            _errorLookup = errorLookup;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var innovatorDb = this._database.InnDatabase;

            var inputParams = this.GetInputParams(inDom);
            // Both values are required. A null or empty rootType or indexedType raises an error
            // before any cache or database access.
            if (string.IsNullOrEmpty(inputParams.RootItemType))
            {
                throw new InnovatorServerException(string.Format(
                    CultureInfo.InvariantCulture,
                    PropertyIsNotSetErrorPattern,
                    RootTypeParameterName));
            }

            if (string.IsNullOrEmpty(inputParams.IndexedItemType))
            {
                throw new InnovatorServerException(string.Format(
                    CultureInfo.InvariantCulture,
                    PropertyIsNotSetErrorPattern,
                    IndexedTypeParameterName));
            }
           
            var itemsCountInCommonConfiguration = this.GetItemsCountInConfiguration(inputParams, innovatorDb);

            Soap.SetResult(outDom ,itemsCountInCommonConfiguration.ToString(CultureInfo.InvariantCulture));
        }

        private int GetItemsCountInConfiguration(InputParameters inputParams, InnovatorDatabase database)
        {
            // A null cache leads to a null configuration and the same no-configuration error. Only
            // the first matching root configuration is used, even if several match.
            var allConfigurations = this._cacheEnterpriseSearch?.GetIndexedConfigurations();
            var configuration = allConfigurations?.FirstOrDefault(x => x.RootType.Name.ToUpperInvariant() == inputParams.RootItemType.ToUpperInvariant());

            if (configuration == null)
            {
                throw new InnovatorServerException(string.Format(
                    CultureInfo.InvariantCulture, 
                    NoIndexConfigurationErrorPatern,
                    inputParams.RootItemType, 
                    inputParams.IndexedItemType));
            }

            StringBuilder sqlQuery;
            // Looked up case-insensitively, but used only on the non-File branch.
            var itemConfiguration = configuration.IndexedItemTypes
                .FirstOrDefault(x => x.IndexedType.Name.ToUpperInvariant().Equals(inputParams.IndexedItemType.ToUpperInvariant(), StringComparison.Ordinal));
            // Filled only by the File branch, with pairs of parameter name and id list. On the
            // item branch it stays empty, so no extra parameters are bound.
            var fileTypeIds = new Dictionary<string, string>();

            // The File check is ordinal and case-sensitive: "file" takes the item branch and must
            // then be found in IndexedItemTypes.
            if (inputParams.IndexedItemType.Equals("File", StringComparison.Ordinal))
            {
                var fileConfigurations = configuration.IndexedFiles;
                if (fileConfigurations == null || !fileConfigurations.Any())
                {
                    throw new InnovatorServerException(string.Format(
                        CultureInfo.InvariantCulture,
                        NoIndexConfigurationErrorPatern,
                        inputParams.RootItemType,
                        inputParams.IndexedItemType));
                }

                // Can return null when no file configuration maps to a known file type; the count
                // is then 0, not an error.
                sqlQuery = this.GetSqlForItemsCountInFileConfigurations(fileConfigurations, database, fileTypeIds);
            }
            else
            {
                if (itemConfiguration == null)
                {
                    throw new InnovatorServerException(string.Format(
                        CultureInfo.InvariantCulture,
                        NoIndexConfigurationErrorPatern,
                        inputParams.RootItemType,
                        inputParams.IndexedItemType));
                }

                sqlQuery = GetSqlForItemsCountInItemConfigurations(itemConfiguration, database);
            }

            return ExecuteSqlForItemsCountInConfiguration(database, sqlQuery, fileTypeIds);
        }

        private StringBuilder GetSqlForItemsCountInFileConfigurations(List<FileConfiguration> fileConfigurations, InnovatorDatabase database, Dictionary<string, string> fileTypeIds)
        {
            var successfullyAddedFileConfigurations = 0;
            var result = new StringBuilder();

            for (var i = 0; i < fileConfigurations.Count; i++)
            {
                var extensions = fileConfigurations[i].Extensions.Split(',').ToList();
                if ( extensions.Count > 0)
                {
                    var fileTypes = this.GetFileTypeIds(extensions);
                    if (fileTypes.Count > 0)
                    {
                        // UNION ALL is prefixed only once a subquery has already been added.
                        result.AppendWindowsLine(successfullyAddedFileConfigurations > 0 ? "UNION ALL" : string.Empty);
                        // Example: ids A and B give the parameter text 'A','B', because
                        // GetFileTypeIds has already quoted each id.
                        var fileTypeIdsString =string.Join(",", fileTypes.ToArray());
                        var fileTypesVariableName = "@fileTypeIds" + i.ToString(CultureInfo.InvariantCulture);
                        fileTypeIds.Add(fileTypesVariableName, fileTypeIdsString);
                        var fileConfigurationSql = GetSqlForItemsCountInFileConfigurationsSubQuery(fileConfigurations[i], database, fileTypesVariableName);
                        result.Append(fileConfigurationSql);
                        successfullyAddedFileConfigurations++;
                    }
                }
            }

            return successfullyAddedFileConfigurations <= 0 ? null : result;
        }

        /// <summary>
        /// Turns extensions into quoted file type ids. Example: the extension " pdf " is trimmed
        /// and upper-cased to PDF, which matches every cached type whose list holds PDF, such as
        /// "PDF,PDFA"; each match is added as 'id'. Duplicates are kept when several extensions hit
        /// the same type.
        /// </summary>
        private List<string> GetFileTypeIds(List<string> fileExtensions)
        {
            var result = new List<string>();
            var allSystemFileTypeExtensions = this.GetSystemFileTypesExtensions();

            foreach (var fileExtension in fileExtensions)
            {
                // Extensions are compared ordinally after trimming and upper-casing; each cached
                // entry may hold several upper-cased extensions separated by commas.
                var normalizedExtension = fileExtension.Trim().ToUpperInvariant();
                var fileTypeIds = allSystemFileTypeExtensions
                    .Where(x => x.Value.Split(',').Any(e => string.Equals(e.Trim(), normalizedExtension, StringComparison.Ordinal)) && !string.IsNullOrEmpty(x.Key))
                    .Select(y => string.Format(CultureInfo.InvariantCulture, "'{0}'", y.Key));
                result.AddRange(fileTypeIds);
            }

            return result;
        }

        /// <summary>
        /// Maps file type id to its extensions, upper-cased and joined by commas.
        /// </summary>
        private Dictionary<string,string> GetSystemFileTypesExtensions()
        {
            var fileTypesInfo = this._cacheFileType.GetFileTypes();
            var result = new Dictionary<string, string>();

            // Types with no extension are skipped, so they are never in the map and can't be
            // matched. Example: a type with Extension "doc, Docx" is stored under its id as
            // "DOC,DOCX".
            foreach (var fileTypeInfoKeyValuePair in fileTypesInfo.ById)
            {
                var fileExtension = fileTypeInfoKeyValuePair.Value.Extension;
                if (string.IsNullOrEmpty(fileExtension))
                {
                    continue;
                }

                var extensions = fileExtension.Split(',');
                foreach (var extension in extensions)
                {
                    var key = fileTypeInfoKeyValuePair.Key;
                    if (!result.ContainsKey(key))
                    {
                        result.Add(key, extension.Trim().ToUpperInvariant());
                    }
                    else
                    {
                        result[key] += "," + extension.Trim().ToUpperInvariant();
                    }
                }
            }

            return result;
        }

        private static StringBuilder GetSqlForItemsCountInFileConfigurationsSubQuery(FileConfiguration fileConfiguration, InnovatorDatabase database, string fileTypeIds)
        {
            // Appends the file type filter as the query's only WHERE, after the joins from the
            // item query. The id list arrives through the named parameter and is turned into rows
            // by the database function.
            var result = GetSqlForItemsCountInItemConfigurations(fileConfiguration, database);
            result.AppendFormat(CultureInfo.InvariantCulture, 
                        " WHERE ({0}.[FILE_TYPE] in (SELECT [ID] FROM [innovator].[{1}]({2})))", 
                        ParsedDiscoveryPath.IndexedTableAlias, 
                        "GenerateTableOfIDs", 
                        fileTypeIds);
            return result;
        }

        /// <summary>
        /// Counts distinct ids, starting from the root table. It counts the indexed alias when the
        /// discovery path has members, and the root alias otherwise. Each member after the first is
        /// joined relative to the one before it, so n members give n - 1 joins.
        /// </summary>
        private static StringBuilder GetSqlForItemsCountInItemConfigurations(ItemTypeConfiguration childConfiguration, InnovatorDatabase database)
        {
            var rootTableName = database.GetTableName(childConfiguration.IndexedConfiguration.RootType);
            var result = new StringBuilder();
            result.AppendFormat(CultureInfo.InvariantCulture, "SELECT COUNT(DISTINCT {0}.[ID]) {1} FROM {2} {3} ",
                childConfiguration.DiscoveryPath.Members.Count > 0
                    ? ParsedDiscoveryPath.IndexedTableAlias
                    : ParsedDiscoveryPath.RootTableAlias,
                ResultColumnName,
                rootTableName,
                ParsedDiscoveryPath.RootTableAlias);

            if (childConfiguration.DiscoveryPath.Members.Count > 0)
            {
                for (var i = 0; i < childConfiguration.DiscoveryPath.Members.Count - 1; i++)
                {
                    result.Append(childConfiguration.DiscoveryPath.Members[i + 1].GetJoinString(database, childConfiguration.DiscoveryPath.Members[i]));
                }
            }

            return result;
        }

        private static int ExecuteSqlForItemsCountInConfiguration(InnovatorDatabase database, StringBuilder sqlQuery, Dictionary<string,string> fileTypeIds)
        {
            var result = 0;
            // A null or empty query returns 0 without touching the database.
            if (sqlQuery != null && sqlQuery.Length > 0)
            {
                var parameters = new InnovatorDBCommandParameterCollection();
                foreach (var keyValuePair in fileTypeIds)
                {
                    parameters.Add(keyValuePair.Key, InnovatorDataType.string_ , keyValuePair.Value);
                }

                var reportDataSet = database.ExecuteSelectCommand(sqlQuery.ToString(), parameters);

                // The File path returns one row per UNION ALL branch, the item path a single row.
                // The counts are added, so an item reached through two file configurations is
                // counted twice.
                while (!reportDataSet.Eof)
                {
                    result += (int)reportDataSet[ResultColumnName];
                    reportDataSet.MoveNext();
                }
            }

            return result;
        }

        /// <summary>
        /// rootType and indexedType are read as child elements of the request item.
        /// </summary>
        private InputParameters GetInputParams(XmlDocument inDom)
        {
            var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            return new InputParameters
            {
                RootItemType = BaseXml.GetNodeElement(requestNode, RootTypeParameterName),
                IndexedItemType = BaseXml.GetNodeElement(requestNode, IndexedTypeParameterName),
            };
        }
    }
}
