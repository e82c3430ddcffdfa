/*
 * Runs the SQL queries behind the locator service against the FileContainerLocator and File
 * tables, and turns rows into FileContainerLocatorInfo objects or plain id arrays. Filters on id
 * lists come from ItemCriteria objects, whose SqlClause text and parameters are added to one
 * parameter collection. When several criteria share a query, each gets its own parameter name.
 * GetInformationAboutFileContainerLocators is the shared query builder: GetByFileId and
 * GetByContainer reach it through GetFileContainerLocatorsInfo, and GetByCriteria calls it
 * directly and returns the data set. Results are read by moving a cursor over the data set until
 * Eof.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Files
{
    internal class FileContainerLocatorDataLayer : IFileContainerLocatorDataLayer
    {
        internal const string FileContainerLocatorItemTypeName = "FileContainerLocator";
        internal const string FileItemTypeName = "File";
        private readonly IErrorLookup _errorLookup;
        private readonly IDatabase _database;

        public FileContainerLocatorDataLayer(IDatabase database, IErrorLookup errorLookup)
        {
            _database = database;
            _errorLookup = errorLookup;
        }

        /// <inheritdoc />
        public IList<FileContainerLocatorInfo> GetLocatorsByContainer(string sourceId, string propName)
        {
            // sourceId is matched against container_type_id, so the result covers every item of
            // that type that references a file through propName.
            var criteria = new ItemCriteria(_errorLookup, "container_type_id", sourceId);
            var parameters = new InnovatorDBCommandParameterCollection(criteria);
            // The property name is a separate string parameter, appended after the criterion's own
            // parameters.
            parameters.Add("@container_property_name", InnovatorDataType.string_, propName);
            IList<FileContainerLocatorInfo> fileContainerLocators = new List<FileContainerLocatorInfo>();
            string query = $@" SELECT id, file_id, container_id 
 FROM {_database.InnDatabase.GetTableName(FileContainerLocatorItemTypeName)} 
 WHERE {criteria.SqlClause} AND container_property_name = @container_property_name";
            IInnovatorDataSet innovatorArasResult = _database.InnDatabase.ExecuteSelectCommand(query, parameters);
            while (!innovatorArasResult.Eof)
            {
                // Only id, file_id and container_id are selected, so ContainerTypeId and
                // ContainerPropertyName stay null in these objects.
                fileContainerLocators.Add(new FileContainerLocatorInfo() { FileId = (string)innovatorArasResult["file_id"], ContainerId = (string)innovatorArasResult["container_id"], Id = (string)innovatorArasResult["id"] });
                innovatorArasResult.MoveNext();
            }

            return fileContainerLocators;
        }

        /// <inheritdoc />
        public string[] GetFileIdsWithoutSpecificContainers(string[] fileIds, string[] containerIds)
        {
            // Both criteria target the column "id", so distinct parameter names are set to keep
            // their parameters from colliding in the shared collection.
            var fileIdCriteria = new ItemCriteria(_errorLookup, "id", fileIds) { ParamName = "@file_id" };
            var containerIdCriteria = new ItemCriteria(_errorLookup, "id", containerIds) { ParamName = "@container_id" };
            // Selects files from the given list whose id is absent from the NOT IN subquery over
            // locator rows chosen by the container criteria; DISTINCT returns each file once.
            string checkDoubleFiles = $@" SELECT DISTINCT id 
 FROM {_database.InnDatabase.GetTableName(FileItemTypeName)} 
 WHERE {fileIdCriteria.SqlClause} AND id NOT IN (SELECT file_id FROM {_database.InnDatabase.GetTableName(FileContainerLocatorItemTypeName)} WHERE {containerIdCriteria.SqlClause} )";
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add(fileIdCriteria);
            parameters.Add(containerIdCriteria);
            IInnovatorDataSet innovatorArasResult = _database.InnDatabase.ExecuteSelectCommand(checkDoubleFiles, parameters);
            if (innovatorArasResult.Eof)
            {
                // An empty result gives an empty array rather than null, so callers can simply
                // test Length.
                return Array.Empty<string>();
            }

            // The array is sized from RowsNumber and filled by reading one row per step.
            var fileIdsWithoutSpecificContainer = new string[innovatorArasResult.RowsNumber];
            for (var index = 0; index < innovatorArasResult.RowsNumber; ++index)
            {
                fileIdsWithoutSpecificContainer[index] = (string)innovatorArasResult["id"];
                innovatorArasResult.MoveNext();
            }

            return fileIdsWithoutSpecificContainer;
        }

        /// <inheritdoc />
        public IInnovatorDataSet GetInformationAboutFileContainerLocators(
            ItemCriteria[] itemCriteria,
            ListDictionary additionalCriteria = null)
        {
            // Each loop pass overwrites this flag, so whether WITH(FORCESEEK) is added depends
            // only on the last criterion in the array being an id or id-list equality on file_id.
            bool isIdentifierProperty = false;
            var parameters = new InnovatorDBCommandParameterCollection();
            var criterias = new List<string>();
            foreach (ItemCriteria item in itemCriteria)
            {
                isIdentifierProperty = item.IsIdOrIdlistEqualCriteriaForColumn("file_id");
                parameters.Add(item);
                criterias.Add(item.SqlClause);
            }

            // The WHERE keyword is always appended, so at least one criterion from either argument
            // is needed to form a complete statement.
            string queryText = $@"SELECT id, file_id, container_id, container_type_id, container_property_name FROM {_database.InnDatabase.GetTableName(FileContainerLocatorItemTypeName)}" +
                               (isIdentifierProperty ? " WITH(FORCESEEK)" : string.Empty) + " WHERE ";
            if (additionalCriteria != null)
            {
                foreach (System.Collections.DictionaryEntry criteria in additionalCriteria)
                {
                    // Each dictionary key serves both as the column name and as the parameter
                    // name; for example, the key container_property_name yields
                    // container_property_name = @container_property_name, with the value bound as
                    // a string.
                    string parameterName = "@" + criteria.Key;
                    criterias.Add(criteria.Key + " = " + parameterName);
                    parameters.Add(new InnovatorDBCommandParameter(parameterName, InnovatorDataType.string_, criteria.Value));
                }
            }

            // All clauses are joined with AND: item criteria first, then the additional equality
            // checks.
            queryText += string.Join(" AND ", criterias);
            return _database.InnDatabase.ExecuteSelectCommand(queryText, parameters);
        }

        /// <summary>
        /// Reads all five selected columns into one info object per row, unlike
        /// GetLocatorsByContainer.
        /// </summary>
        private IList<FileContainerLocatorInfo> GetFileContainerLocatorsInfo(ItemCriteria criteria)
        {
            IInnovatorDataSet innovatorArasResult = GetInformationAboutFileContainerLocators(new[] { criteria }, null);

            List<FileContainerLocatorInfo> fileContainerLocators = new List<FileContainerLocatorInfo>();
            while (!innovatorArasResult.Eof)
            {
                string containerTypeId = (string)innovatorArasResult["container_type_id"];
                string containerId = (string)innovatorArasResult["container_id"];
                string containerPropertyName = (string)innovatorArasResult["container_property_name"];
                string fileId = (string)innovatorArasResult["file_id"];
                string id = (string)innovatorArasResult["id"];
                var fileContainerLocator = new FileContainerLocatorInfo
                {
                    ContainerTypeId = containerTypeId,
                    ContainerId = containerId,
                    ContainerPropertyName = containerPropertyName,
                    FileId = fileId,
                    Id = id
                };
                fileContainerLocators.Add(fileContainerLocator);
                innovatorArasResult.MoveNext();
            }

            return fileContainerLocators;
        }

        /// <inheritdoc />
        public IList<FileContainerLocatorInfo> GetByFileId(string[] fileIds)
        {
            // Returns every locator of the given files, whatever their container.
            var criteria = new ItemCriteria(_errorLookup, "file_id", fileIds);

            return GetFileContainerLocatorsInfo(criteria);
        }

        /// <inheritdoc />
        public IList<FileContainerLocatorInfo> GetByContainer(string[] containerIds)
        {
            // Matches on container_id, the id of the referencing item, not on its type.
            var criteria = new ItemCriteria(_errorLookup, "container_id", containerIds);

            return GetFileContainerLocatorsInfo(criteria);
        }

        /// <inheritdoc />
        public IInnovatorDataSet GetByCriteria(string fileId, string containerId, string containerTypeId, string containerPropertyName)
        {
            // Distinct parameter names let the three single-value criteria share one parameter
            // collection.
            var fileIdCriteria = new ItemCriteria(_errorLookup, "file_id", fileId) { ParamName = "@file_id" };
            var containerIdCriteria = new ItemCriteria(_errorLookup, "container_id", containerId) { ParamName = "@container_id" };
            var containerTypeIdCriteria = new ItemCriteria(_errorLookup, "container_type_id", containerTypeId) { ParamName = "@container_type_id" };
            var mainCriteria = new[] { fileIdCriteria, containerIdCriteria, containerTypeIdCriteria };
            // The property name is not an ItemCriteria but an additional string equality, appended
            // after the three id criteria.
            var additionalCriteria = new ListDictionary { { "container_property_name", containerPropertyName } };

            return GetInformationAboutFileContainerLocators(mainCriteria, additionalCriteria);
        }
    }
}
