/*
 * Keeps locators in step with the file-typed properties of items. AddFileContainerLocators reads
 * the file ids stored in those columns, creates any missing locator, and then detaches those files
 * from the orphaned and global containers. DeleteFilesFromItem removes all locators of the given
 * items and passes the freed files to the locator service's orphan handling.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Files
{
    internal class FileManager : IFileManager
    {
        private readonly ICacheProperties _cacheProperties;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IFileContainerLocator _fileContainerLocator;

        public FileManager(ICacheProperties cacheProperties, IDatabase database, IErrorLookup errorLookup, IFileContainerLocator fileContainerLocator)
        {
            _cacheProperties = cacheProperties;
            _database = database;
            _errorLookup = errorLookup;
            _fileContainerLocator = fileContainerLocator;
        }

        /// <inheritdoc />
        public void AddFileContainerLocators(ItemTypeInfo itemTypeInfo, string[] itemIdsList)
        {
            // The quoted names go into the SELECT list, while the raw names are used to read
            // columns and as locator property names.
            string[] filePropertyNames = itemTypeInfo.GetPropertiesOfTypeFile(_cacheProperties).Select(prop => prop.Name).ToArray();
            IEnumerable<string> propNames = filePropertyNames.Select(propName => _database.InnDatabase.QuoteName(propName));
            // An item type without file properties has nothing to link, so the query is skipped.
            if (!filePropertyNames.Any())
            {
                return;
            }

            List<string> fileIds = new List<string>();
            ItemCriteria itemCriteria = new ItemCriteria(_errorLookup, "id", itemIdsList);
            InnovatorDatabase innDB = _database.InnDatabase;
            // Returns one row per requested item, with its id and one column per file property.
            string query = $@" SELECT id, {string.Join(",", propNames)} 
 FROM {innDB.GetTableName(itemTypeInfo)} 
 WHERE {itemCriteria.SqlClause}";
            IInnovatorDataSet innovatorArasResult = innDB.ExecuteSelectCommand(query, new InnovatorDBCommandParameterCollection(itemCriteria));
            while (!innovatorArasResult.Eof)
            {
                foreach (string propName in filePropertyNames)
                {
                    string id = (string)innovatorArasResult["id"];
                    string fileId = (string)innovatorArasResult[propName, null];
                    // Null or empty columns are skipped; each non-empty file id is collected even
                    // when its locator already exists.
                    if (!string.IsNullOrEmpty(fileId))
                    {
                        fileIds.Add(fileId);
                        // The existence check uses all four values, so the same file held in two
                        // properties of one item gets two locators.
                        if (!FileContainerLocatorExists(itemTypeInfo.Id, id, propName, fileId, _fileContainerLocator))
                        {
                            _fileContainerLocator.CreateFileContainerLocator(itemTypeInfo.Id, id, propName, fileId);
                        }
                    }
                }

                innovatorArasResult.MoveNext();
            }

            if (fileIds.Count == 0)
            {
                return;
            }

            // Files now referenced by an item lose their locators to the global and orphaned
            // containers; duplicates in fileIds are passed as they are.
            _fileContainerLocator.RemoveFilesFromOrphanedAndGlobalFilesContainers(fileIds);
        }

        private static bool FileContainerLocatorExists(string containerTypeId, string containerId, string containerPropertyName, string fileId, IFileContainerLocator fileContainerLocator)
        {
            // A matching locator exists when the data set has at least one row.
            return !fileContainerLocator.GetByCriteria(fileId, containerId, containerTypeId, containerPropertyName).Eof;
        }

        /// <inheritdoc />
        public void DeleteFilesFromItem(IReadOnlyList<string> itemIds)
        {
            // itemIds are matched as container ids, so every locator from any property of these
            // items is returned.
            IList<FileContainerLocatorInfo> fileLocators = _fileContainerLocator.GetByContainer(itemIds.ToArray());
            if (fileLocators.Count == 0)
            {
                return;
            }

            var locatorsToDelete = fileLocators.Select(x => x.Id).ToArray();
            List<string> fileIds = fileLocators.Select(x => x.FileId).Distinct().ToList();
            // Locators are deleted before the orphan check; otherwise every file would still show
            // these locators and none would count as unreferenced.
            _fileContainerLocator.DeleteFileContainerLocator(locatorsToDelete);
            _fileContainerLocator.DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer(fileIds);
        }
    }
}
