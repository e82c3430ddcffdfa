/*
 * Builds one page of items that an enterprise search indexer should process, and returns them as a
 * SOAP Result of Item elements. Main reads the page number, page size, root type, optional file
 * type ids and an optional indexed_before cutoff. It then queries the root item type's table for
 * rows that were never indexed, were modified since indexing, or were indexed before the cutoff.
 * When that page comes back short, the remaining slots are filled from the indexed configuration's
 * child item types and files, and that query reports the owning root id. The smallest queue
 * crawler MaxFileSize is computed first and stored in a field, because both query builders read it
 * to add a file size limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core.EnterpriseSearch
{
    /// <summary>
    /// Implements FetchItemsToIndex method
    /// </summary>
    internal class EnterpriseSearchFetchItemsToIndex : IInternalMethod
    {
        /// <summary>
        /// Paging and filter values parsed from the request. PageBeginNumber and PageEndNumber are
        /// inclusive 1-based row numbers, and ReInitInputParams overwrites them before the child
        /// query runs.
        /// </summary>
        internal class InputParams
        {
            public int PageSize { get; set; }
            public int Page { get; set; }
            public int PageBeginNumber { get; set; }
            public int PageEndNumber { get; set; }
            /// <summary>
            /// Null when the request has no indexed_before element. When set, rows indexed before
            /// this moment are fetched again.
            /// </summary>
            public DateTime? IndexedBeforeDateTime { get; set; }
            public string RootItemType { get; set; }
            /// <summary>
            /// Raw comma-separated FILE_TYPE ids from the request's file_type element. They are
            /// used only when the root type is File.
            /// </summary>
            public string FileTypeIds { get; set; }
        }

        private readonly ICacheEnterpriseSearch _cacheEnterpriseSearch;
        private readonly ICacheFileType _cacheFileType;
        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        /// <summary>
        /// Byte limit as an invariant-culture string, or null when no queue crawler gives one. It
        /// is set at the start of Main and read by the root and file-configuration query builders,
        /// so it must be assigned before either runs.
        /// </summary>
        private string _maxFileSize;

        /// <summary>
        /// Parameter name shared by the size filters in both queries and by their parameter
        /// collections.
        /// </summary>
        private const string MaxFileSizeParam = "@max_size_value";

        public EnterpriseSearchFetchItemsToIndex(
            ICacheEnterpriseSearch cacheEnterpriseSearch,
            ICacheFileType cacheFileType,
            ICacheItemType cacheItemType,
            IDatabase database,
            IErrorLookup errorLookup)
        {
            _cacheEnterpriseSearch = cacheEnterpriseSearch;
            _cacheFileType = cacheFileType;
            _cacheItemType = cacheItemType;
            _database = database;
            _errorLookup = errorLookup;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            InputParams inputParams = GetInputParams(inDom);

            InnovatorDatabase database = _database.InnDatabase;
            ItemTypeInfo rootItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, inputParams.RootItemType);
            string rootTableName = database.GetTableName(rootItemTypeInfo);

            _maxFileSize = GetMaxFileSizeFromQueueCrawler();

            StringBuilder buffer = new StringBuilder();
            buffer.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><Result>");

            // Root items fill the page first, and the returned count decides whether child
            // configurations are queried.
            int itemsCount = FetchItemsFromRootTable(buffer, inputParams, rootTableName, database);
            
            // A short page means the root table ran out of rows for this page, so the leftover
            // slots go to child configurations. For example, page size 10 with 4 root rows leaves
            // 6 slots.
            if (itemsCount < inputParams.PageSize)
            {
                // Shifts the page window into the child query's own row numbering before that
                // query is built.
                inputParams = ReInitInputParams(rootItemTypeInfo.InstanceData, inputParams, database, itemsCount);
                FindItemsInChildrenConfigurations(inputParams, buffer, database);
            }

            buffer.Append("</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            // Fragments are appended as plain strings to the builder, so the whole envelope is
            // parsed only once, here, into outDom.
            XmlHelper.LoadXml(outDom, buffer.ToString());
        }
        
        /// <summary>
        /// Getting min value of 'MaxFileSize' option for all queue crawlers.
        /// </summary>
        private string GetMaxFileSizeFromQueueCrawler()
        {
            List<int> maxFileSizeElements = new List<int>();

            // Only queue crawlers are read. Params is a semicolon-separated option list whose
            // MAXFILESIZE:value entry is matched case-insensitively after upper-casing.
            foreach (KeyValuePair<string, CrawlerInfo> crawlerKeyValue in _cacheEnterpriseSearch.GetCrawlerInfoList().ById.Where(x => x.Value.Type.ToUpperInvariant() == "ESQUEUECRAWLER").ToList())
            {
                CrawlerInfo crawler = crawlerKeyValue.Value;

                if (!string.IsNullOrEmpty(crawler.Params))
                {
                    string[] optionsArTypes = crawler.Params.Split(';');

                    foreach (string option in optionsArTypes)
                    {
                        string capOption = option.ToUpperInvariant();

                        if (capOption.Contains("MAXFILESIZE:"))
                        {
                            int endIndexOfParam = capOption.IndexOf(':');
                            if (capOption.Length > endIndexOfParam)
                            {
                                string maxSize = capOption.Substring(capOption.IndexOf(':') + 1);

                                if (double.TryParse(maxSize, out double maxFileSizeValue))
                                {
                                    // The value is in megabytes and is converted to bytes:
                                    // MaxFileSize:2.5 gives 2.5 * 1024 * 1024 = 2621440. Values
                                    // that do not parse are skipped.
                                    int maxSizeValue = (int)(maxFileSizeValue * 1024d * 1024d);
                                    maxFileSizeElements.Add(maxSizeValue);
                                }
                            }
                        }
                    }
                }
            }

            // Null means no size filter is added to any query.
            if (maxFileSizeElements.Count == 0)
            {
                return null;
            }

            // The smallest limit is kept so that the result suits every queue crawler.
            int minValue = maxFileSizeElements.Min();

            return minValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Getting list of file crawler extensions
        /// </summary>
        private List<string> GetFileCrawlerExtensions()
        {
            List<string> crawlerExtensions = new List<string>();

            // Only file crawlers are read. From each one, the first TYPES: option supplies a
            // comma-separated extension list, which is upper-cased along with the option.
            foreach (KeyValuePair<string, CrawlerInfo> crawlerKeyValue in _cacheEnterpriseSearch.GetCrawlerInfoList().ById.Where(x => x.Value.Type.ToUpperInvariant() == "ESFILECRAWLER").ToList())
            {
                CrawlerInfo crawler = crawlerKeyValue.Value;

                if (!string.IsNullOrEmpty(crawler.Params))
                {
                    string[] optionsArTypes = crawler.Params.Split(';');

                    foreach (string option in optionsArTypes)
                    {
                        string capOption = option.ToUpperInvariant();
                        if (capOption.Contains("TYPES:"))
                        {
                            string extensions = capOption.Substring(capOption.IndexOf(':') + 1);
                            crawlerExtensions.AddRange(extensions.Split(','));
                            // Stops at the first TYPES: option of this crawler, so any later ones
                            // are ignored.
                            break;
                        }
                    }
                }
            }

            // Extensions listed by several crawlers appear only once.
            crawlerExtensions = crawlerExtensions.Distinct().ToList();

            return crawlerExtensions;
        }


        /// <summary>
        /// Get a map of upper-cased file extensions to FILE_TYPE ids.
        /// </summary>
        private Dictionary<string, string> GetSystemFileTypesExtensions()
        {
            FileTypesInfo fileTypesInfo = _cacheFileType.GetFileTypes();

            var extensionsById = new Dictionary<string, string>();
            // Each file type's Extension may hold several comma-separated extensions.
            foreach (KeyValuePair<string, FileTypeInfo> fileType in fileTypesInfo.ById)
            {
                string extensions = fileType.Value.Extension;

                if (!string.IsNullOrEmpty(extensions))
                {
                    foreach (string extension in extensions.Split(','))
                    {
                        string capitalized = extension.ToUpperInvariant();
                        // When two file types list the same extension, the one enumerated first
                        // keeps it.
                        if (!extensionsById.ContainsKey(capitalized))
                        {
                            extensionsById.Add(extension.ToUpperInvariant(), fileType.Key);
                        }
                    }
                }
            }

            return extensionsById;
        }

        /// <summary>
        /// Intersects the configuration's comma-separated extensions with the file crawler
        /// extensions and returns upper-cased values. Empty or null Extensions yields an empty
        /// list, and then no file subquery is written.
        /// </summary>
        private List<string> GetFileExtensionsFromConfiguration(FileConfiguration fileConfiguration)
        {
            List<string> extensionsFromConfiguration = new List<string>();
            if (!string.IsNullOrEmpty(fileConfiguration.Extensions))
            {
                string[] extensions = fileConfiguration.Extensions.Split(',');

                //getting file crawler extensions
                List<string> fileCrawlerExtensions = GetFileCrawlerExtensions();

                foreach (var extension in extensions.Select(x => x.Trim().ToUpperInvariant()))
                {
                    // A star entry selects every file crawler extension and ends the loop, so
                    // entries after it are not read.
                    if (string.Equals(extension, "*", StringComparison.OrdinalIgnoreCase))
                    {
                        extensionsFromConfiguration = fileCrawlerExtensions;
                        break;
                    }
                    else
                    {
                        // Configured extensions are trimmed and upper-cased above to match the
                        // upper-cased crawler extensions.
                        if (fileCrawlerExtensions.Contains(extension))
                        {
                            extensionsFromConfiguration.Add(extension);
                        }
                    }
                }
            }

            return extensionsFromConfiguration.Distinct().ToList();
        }

        /// <summary>
        /// Maps extensions to FILE_TYPE ids and wraps each id in single quotes; the caller joins
        /// them with commas into one string parameter for GenerateTableOfIDs. Extensions with no
        /// file type are dropped, so the list can be empty even for non-empty input.
        /// </summary>
        private List<string> GetFileTypeIds(List<string> fileExtensions)
        {
            var fileTypeIds = new List<string>();
            Dictionary<string, string> systemFileTypesExtensions = GetSystemFileTypesExtensions();

            foreach (string extension in fileExtensions)
            {
                if (systemFileTypesExtensions.TryGetValue(extension, out string fileTypeId))
                {
                    fileTypeIds.Add(string.Format(CultureInfo.InvariantCulture, "'{0}'", fileTypeId));
                }
            }

            return fileTypeIds;
        }

        /// <summary>
        /// Recomputes the window for the child query, whose rows are numbered from 1 apart from the
        /// root rows. If the root query returned rows, children start at row 1 and fill what is
        /// left: size 10 with 4 root rows gives rows 1 to 6. If it returned none, the window moves
        /// back by the GetRootItemCount result: page 4 of size 10 covers rows 31 to 40, and with a
        /// count of 25 the children take rows 6 to 15.
        /// </summary>
        private static InputParams ReInitInputParams(string rootTableName, InputParams inputParams, InnovatorDatabase database, int itemsCount)
        {
            int rootItemCount = GetRootItemCount(rootTableName, inputParams.IndexedBeforeDateTime, database);
            int inputPageSize = inputParams.PageSize - itemsCount;

            if (itemsCount > 0)
            {
                inputParams.PageBeginNumber = 1;
            }
            else
            {
                inputParams.PageBeginNumber = inputParams.PageBeginNumber - rootItemCount;
            }

            inputParams.PageEndNumber = inputParams.PageBeginNumber + inputPageSize - 1;
            return inputParams;
        }

        private InputParams GetInputParams(XmlDocument inDom)
        {
            var itemNd = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var inputParams = new InputParams();
            inputParams.RootItemType = itemNd.GetAttribute("type");
            // int.Parse throws when page or pagesize is missing or not a number, so both
            // attributes are required.
            inputParams.Page = int.Parse(itemNd.GetAttribute("page"), CultureInfo.InvariantCulture);
            inputParams.PageSize = int.Parse(itemNd.GetAttribute("pagesize"), CultureInfo.InvariantCulture);
            inputParams.FileTypeIds = BaseXml.GetNodeElement(itemNd, "file_type");
            // Page is 1-based, so page 3 with page size 10 gives rows 21 to 30.
            inputParams.PageBeginNumber = (inputParams.Page - 1) * inputParams.PageSize + 1;
            inputParams.PageEndNumber = inputParams.PageBeginNumber + inputParams.PageSize - 1;
            inputParams.IndexedBeforeDateTime = GetIndexedBeforeTime(itemNd);
            return inputParams;
        }

        #region Work with children configurations

        private void FindItemsInChildrenConfigurations(InputParams inputParams, StringBuilder buffer, InnovatorDatabase database)
        {
            // The configuration is matched to the root type by name, ignoring case. When none
            // matches, nothing is appended.
            IndexedConfiguration indexedConfiguration = _cacheEnterpriseSearch.GetIndexedConfigurations().FirstOrDefault(x => x.RootType.Name.ToUpperInvariant() == inputParams.RootItemType.ToUpperInvariant());

            if (indexedConfiguration == null)
            {
                return;
            }

            // Root item type entries are excluded because the root table was already queried.
            List<ItemTypeConfiguration> childConfigurations = indexedConfiguration.IndexedItemTypes.Where(x => !x.IsRoot).ToList();
            List<FileConfiguration> fileConfigurations = indexedConfiguration.IndexedFiles;

            if (childConfigurations.Count > 0 || fileConfigurations.Count > 0)
            {
                // Collects the file type id parameters and the size limit while the SQL is built,
                // so that the executing step can bind them.
                var fileTypeIDs = new Dictionary<string, string>();

                StringBuilder childrenConfigurationsSql = GetSqlForChildrenConfigurations(inputParams, childConfigurations, fileConfigurations, database, fileTypeIDs);
                ExecuteSqlForChildrenConfigurations(inputParams, buffer, database, childrenConfigurationsSql, fileTypeIDs);
            }
        }

        private StringBuilder GetSqlForChildrenConfigurations(InputParams inputParams, List<ItemTypeConfiguration> childConfigurations, List<FileConfiguration> fileConfigurations, InnovatorDatabase database, Dictionary<string, string> fileTypeIDs)
        {
            int itemCount = 0;
            StringBuilder sqlQuery = new StringBuilder();

            // The outer query numbers the union of all subqueries by CREATED_ON and keeps only the
            // rows inside the page window.
            sqlQuery.AppendWindowsLine("SELECT RES.[root_id], RES.[INDEXED_ON], RES.[MODIFIED_ON] FROM ( ");
            sqlQuery.AppendWindowsLine(@"   SELECT DISTINCT 
				ALL_RECORDS.[root_id],
				ALL_RECORDS.[INDEXED_ON],
				ALL_RECORDS.[MODIFIED_ON],
				ROW_NUMBER() OVER ( ORDER BY [CREATED_ON]) AS ROW_INDEX FROM ( ");

            for (int i = 0; i < childConfigurations.Count; ++i)
            {
                // UNION joins each subquery to the previous one and also removes rows repeated
                // across subqueries.
                sqlQuery.AppendWindowsLine(i != 0 ? "UNION" : string.Empty);
                SetChildConfigurationSubQuery(inputParams, sqlQuery, childConfigurations[i], database);
                itemCount++;
            }

            // A file configuration whose extensions match no crawler or no file type adds no
            // subquery.
            for (int i = 0; i < fileConfigurations.Count; ++i)
            {
                List<string> fileExtensions = GetFileExtensionsFromConfiguration(fileConfigurations[i]);

                if (fileExtensions.Count > 0)
                {
                    List<string> fileTypeIds = GetFileTypeIds(fileExtensions);

                    if (fileTypeIds.Count > 0)
                    {
                        // itemCount rather than i decides whether UNION is written, because a file
                        // subquery may be the first one.
                        sqlQuery.AppendWindowsLine(itemCount > 0 ? "UNION" : string.Empty);

                        var fileTypeIdsParam = string.Join(",", fileTypeIds.ToArray());
                        // Naming the parameter by the configuration index keeps the names unique
                        // across file configurations.
                        string param = "@fileTypeIds" + i.ToString(CultureInfo.InvariantCulture);
                        fileTypeIDs.Add(param, fileTypeIdsParam);

                        // The size limit is registered once even when several file subqueries use
                        // it.
                        if (_maxFileSize != null && !fileTypeIDs.ContainsKey(MaxFileSizeParam))
                        {
                            fileTypeIDs.Add(MaxFileSizeParam, _maxFileSize);
                        }

                        SetFileConfigurationSubQuery(inputParams, sqlQuery, fileConfigurations[i], database, param);
                        itemCount++;
                    }
                }
            }

            sqlQuery.AppendWindowsLine("   ) ALL_RECORDS");
            sqlQuery.AppendWindowsLine(" ) RES WHERE RES.ROW_INDEX BETWEEN @pageBeginNumber AND @pageEndNumber");

            // Null tells the executing step that no subquery was written and nothing should run.
            return itemCount > 0 ? sqlQuery : null;
        }

        private static void SetChildConfigurationSubQuery(InputParams inputParams, StringBuilder sqlQuery, ItemTypeConfiguration childConfiguration, InnovatorDatabase database)
        {
            string indexedBeforeCondition =
                GenerateIndexedBeforeCondition(inputParams, childConfiguration, database);

            // Selects child rows whose root is already indexed and current, optionally indexed
            // after the cutoff, while the child row itself was never indexed or has changed since
            // indexing. The condition is handed to the discovery path, which builds the subquery
            // around it.
            string rowIndexed = string.Format(CultureInfo.InvariantCulture, @"({0}.[INDEXED_ON] IS NOT NULL AND {0}.[INDEXED_ON] > {0}.[MODIFIED_ON]{2}) AND
						({1}.[INDEXED_ON] IS NULL OR {1}.[INDEXED_ON] < {1}.[MODIFIED_ON]",
                                ParsedDiscoveryPath.RootTableAlias,
                                ParsedDiscoveryPath.IndexedTableAlias,
                                indexedBeforeCondition);

            sqlQuery.Append(childConfiguration.DiscoveryPath.GetChildItemsQuery(database, rowIndexed));
        }

        private void SetFileConfigurationSubQuery(InputParams inputParams, StringBuilder sqlQuery, FileConfiguration fileConfiguration, InnovatorDatabase database, string fileTypeIds)
        {
            string indexedBeforeCondition =
                GenerateIndexedBeforeCondition(inputParams, fileConfiguration, database);

            // The size filter is applied to the file table alias and reads the @max_size_value
            // parameter registered in GetSqlForChildrenConfigurations.
            string maxSizeCondition = _maxFileSize != null ? " AND {1}.file_size <= @max_size_value" : string.Empty;

            // Uses the same root and file indexing tests as for child item types, plus a FILE_TYPE
            // filter against the ids held in the parameter named by fileTypeIds.
            string rowIndexed = string.Format(CultureInfo.InvariantCulture, @"({0}.[INDEXED_ON] IS NOT NULL AND {0}.[INDEXED_ON] > {0}.[MODIFIED_ON]{3}) AND ({1}.[FILE_TYPE] in (SELECT [ID] FROM [innovator].[GenerateTableOfIDs]({2}))" + maxSizeCondition + @") AND
					({1}.[INDEXED_ON] IS NULL OR {1}.[INDEXED_ON] < {1}.[MODIFIED_ON]",
                ParsedDiscoveryPath.RootTableAlias,
                ParsedDiscoveryPath.IndexedTableAlias,
                fileTypeIds,
                indexedBeforeCondition);

            sqlQuery.Append(fileConfiguration.DiscoveryPath.GetChildItemsQuery(database, rowIndexed));
        }

        /// <summary>
        /// Returns an empty string unless the cutoff, configuration and database are all given.
        /// Otherwise the fragment requires the root row to be indexed after the cutoff, and it is
        /// placed inside the root indexing test of each subquery.
        /// </summary>
        internal static string GenerateIndexedBeforeCondition<T>(InputParams inputParams, T childConfiguration, InnovatorDatabase database)
            where T : ItemTypeConfiguration
        {
            string condition = string.Empty;

            if (inputParams != null)
            {
                if (inputParams.IndexedBeforeDateTime != null)
                {
                    if (childConfiguration != null && database != null)
                    {
                        condition = " AND @indexedBefore < " + ParsedDiscoveryPath.RootTableAlias + ".[INDEXED_ON]";
                    }
                }
            }

            return condition;
        }

        private static void ExecuteSqlForChildrenConfigurations(InputParams inputParams, StringBuilder buffer, InnovatorDatabase database, StringBuilder sqlQuery, Dictionary<string, string> fileTypeIDs)
        {
            // Null SQL means no subquery was built, so nothing is written.
            if (sqlQuery != null)
            {
                var parameters = new InnovatorDBCommandParameterCollection()
                {
                    { "@pageBeginNumber", InnovatorDataType.integer_, inputParams.PageBeginNumber },
                    { "@pageEndNumber", InnovatorDataType.integer_, inputParams.PageEndNumber },
                };

                if (inputParams.IndexedBeforeDateTime != null)
                {
                    parameters.Add("@indexedBefore", InnovatorDataType.date_, (DateTime)inputParams.IndexedBeforeDateTime);
                }

                // Binds each file type id list and, when present, the size limit collected while
                // the SQL was built.
                foreach (var param in fileTypeIDs)
                {
                    parameters.Add(param.Key, InnovatorDataType.string_, param.Value);
                }

                IInnovatorDataSet ds = database.ExecuteSelectCommand(sqlQuery.ToString(), parameters);

                while (!ds.Eof)
                {
                    string rootId = (string)ds["root_id"];
                    DateTime? indexedOn = ds["INDEXED_ON"] is System.DBNull ? null : (DateTime)ds["INDEXED_ON"];
                    DateTime? modifiedOn = ds["MODIFIED_ON"] is System.DBNull ? null : (DateTime)ds["MODIFIED_ON"];

                    // Each row is reported as the root item, with root_id and the dates read from
                    // the query, and with no file type.
                    WriteItemsToXml(buffer, rootId, null, indexedOn, modifiedOn, inputParams.RootItemType);

                    ds.MoveNext();
                }
            }
        }

        #endregion

        #region Root table

        private int FetchItemsFromRootTable(StringBuilder buffer, InputParams inputParams, string rootTableName, InnovatorDatabase database)
        {
            int itemsCount = 0;
            // The File check is exact and case-sensitive. It switches on the FILE_TYPE column and
            // the file filters.
            bool isFile = string.Equals(inputParams.RootItemType, "File", StringComparison.Ordinal);
            ItemCriteria fileTypeCriteria = null;

            if (isFile && !string.IsNullOrEmpty(inputParams.FileTypeIds))
            {
                // ItemCriteria supplies both the SQL clause used in GetSqlForGettingRootItems and
                // the parameter name and value bound below, so both must come from this one
                // instance.
                fileTypeCriteria = new ItemCriteria(_errorLookup, "file_type", inputParams.FileTypeIds.Split(','));
            }

            string sql = GetSqlForGettingRootItems(rootTableName, inputParams, isFile, fileTypeCriteria);

            var parameters = new InnovatorDBCommandParameterCollection()
            {
                { "@pageBeginNumber", InnovatorDataType.integer_, inputParams.PageBeginNumber },
                { "@pageEndNumber", InnovatorDataType.integer_, inputParams.PageEndNumber },
            };

            if (inputParams.IndexedBeforeDateTime != null)
            {
                parameters.Add("@indexedBefore", InnovatorDataType.date_, (DateTime)inputParams.IndexedBeforeDateTime);
            }

            if (fileTypeCriteria != null)
            {
                parameters.Add(fileTypeCriteria.ParamName, InnovatorDataType.string_, fileTypeCriteria.ParamValue);
            }

            // Bound only for File, matching the size filter that the SQL adds under the same test.
            if (isFile && !string.IsNullOrEmpty(_maxFileSize))
            {
                parameters.Add(MaxFileSizeParam, InnovatorDataType.string_, _maxFileSize);
            }

            IInnovatorDataSet resultDataSet = database.ExecuteSelectCommand(sql, parameters);

            while (!resultDataSet.Eof)
            {
                string id = (string)resultDataSet["ID"];
                DateTime? indexedOn = resultDataSet["INDEXED_ON"] is System.DBNull ? null : (DateTime)resultDataSet["INDEXED_ON"];
                DateTime? modifiedOn = resultDataSet["MODIFIED_ON"] is System.DBNull ? null : (DateTime)resultDataSet["MODIFIED_ON"];
                // A null FILE_TYPE becomes an empty string, and other types ignore this value.
                string fileType = isFile ? (resultDataSet["FILE_TYPE"] is System.DBNull ? string.Empty : (string)resultDataSet["FILE_TYPE"]) : string.Empty;
                WriteItemsToXml(buffer, id, fileType, indexedOn, modifiedOn, inputParams.RootItemType);
                // Main uses the returned count to decide whether to query child configurations.
                itemsCount++;
                resultDataSet.MoveNext();
            }

            return itemsCount;
        }

        private static int GetRootItemCount(string rootTableName, DateTime? indexedBeforeDateTime, InnovatorDatabase database)
        {
            int rootTableCount=0;

            // Counts rows in the given table that need indexing. When a cutoff is given, the
            // cutoff test is added as a further OR term.
            string sqlQuery = "SELECT COUNT([ID]) ITEMS_COUNT FROM " + database.QuoteName(rootTableName) +
                " WHERE ([INDEXED_ON] IS NULL OR [MODIFIED_ON] > [INDEXED_ON])" +
                (indexedBeforeDateTime != null ? " OR @indexedBefore > [INDEXED_ON]" : string.Empty);

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();

            if (indexedBeforeDateTime != null)
            {
                parameters.Add("@indexedBefore", InnovatorDataType.date_, (DateTime) indexedBeforeDateTime);
            }

            IInnovatorDataSet resultSet = database.ExecuteSelectCommand(sqlQuery, parameters);

            // The single aggregate row sets the count, and an empty result leaves 0.
            while (!resultSet.Eof)
            {
                rootTableCount = (int)resultSet["ITEMS_COUNT"];
                resultSet.MoveNext();
            }

            return rootTableCount;
        }

        private string GetSqlForGettingRootItems(string rootTableName, InputParams inputParams, bool isFile, ItemCriteria fileTypeCriteria)
        {
            DateTime? indexedBeforeDateTime = inputParams.IndexedBeforeDateTime;
            var dbColumns = new List<string> {"[ID]", "[INDEXED_ON]", "[MODIFIED_ON]"};
            string fileTypeWhereClause = string.Empty;

            if (isFile)
            {
                dbColumns.Add("[FILE_TYPE]");

                if (!string.IsNullOrEmpty(inputParams.FileTypeIds))
                {
                    // fileTypeCriteria is not null here because FetchItemsFromRootTable creates it
                    // under the same File and FileTypeIds test.
                    fileTypeWhereClause = " AND " + fileTypeCriteria.SqlClause;
                }

                if (!string.IsNullOrEmpty(_maxFileSize))
                {
                    fileTypeWhereClause += " AND file_size <= @max_size_value";
                }
            }

            var sql = new StringBuilder();
            // Placeholder 0 takes the column list, 1 the table name and 2 the file filters. Rows
            // are numbered by ID so paging stays stable between calls, and the outer query keeps
            // the inclusive page window.
            sql.Append(@"SELECT {0} 
FROM   (SELECT {0}, 
               RN = Row_number() 
                      OVER( 
                        ORDER BY [ID]) 
        FROM   {1} 
        WHERE  ([INDEXED_ON] IS NULL 
                OR [INDEXED_ON] < [MODIFIED_ON]");

            if (indexedBeforeDateTime != null)
            {
                // Appended inside the parentheses, so the file filters still apply to rows picked
                // by the cutoff.
                sql.Append(@"                OR @indexedBefore > [INDEXED_ON]");
            }

            sql.Append(@") {2}) SUBQUERY 
WHERE  SUBQUERY.[RN] BETWEEN @pageBeginNumber AND @pageEndNumber");

            return string.Format(CultureInfo.InvariantCulture, sql.ToString(), string.Join(",", dbColumns), rootTableName,
                                                                               fileTypeWhereClause);
        }

        #endregion Root table

        /// <summary>
        /// Appends one Item element with type and id attributes, indexed_on and modified_on
        /// children, and a file_type child only for the File type. No XML declaration is written,
        /// so the fragment fits inside the Result element opened in Main.
        /// </summary>
        private static void WriteItemsToXml(StringBuilder buffer, string id, string fileType, DateTime? indexedOn, DateTime? modifiedOn, string type)
        {
            TextWriter tw = new StringWriter(buffer, CultureInfo.InvariantCulture);
            using (XmlWriter writer = new XmlTextWriter(tw))
            {
                writer.WriteStartElement("Item");
                writer.WriteAttributeString("type", type);
                writer.WriteAttributeString("id", id);
                writer.WriteStartElement("indexed_on");

                if (indexedOn != null)
                {
                    // Dates use a sortable format with no time zone.
                    writer.WriteString(((DateTime)indexedOn).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                }
                else
                {
                    // A null date is written as an empty element with is_null set to 1.
                    writer.WriteAttributeString("is_null", "1");
                }
                writer.WriteEndElement();

                writer.WriteStartElement("modified_on");
                if (modifiedOn != null)
                {
                    writer.WriteString(((DateTime)modifiedOn).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteAttributeString("is_null", "1");
                }

                writer.WriteEndElement();

                if (string.Equals(type, "File", StringComparison.Ordinal))
                {
                    writer.WriteElementString("file_type", fileType);
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// indexed_before is optional. When present, DateTime.Parse with the invariant culture
        /// throws on text it cannot read.
        /// </summary>
        private static DateTime? GetIndexedBeforeTime(XmlElement itemNd)
        {
            var indexedBeforeNd = itemNd.SelectSingleNode("indexed_before");
            DateTime? indexedBeforeDateTime = null;

            if (indexedBeforeNd != null)
            {
                string innerText = indexedBeforeNd.InnerText;
                indexedBeforeDateTime = DateTime.Parse(innerText, CultureInfo.InvariantCulture);
            }

            return indexedBeforeDateTime;
        }
    }

}
