/*
 * Maintains locator records that tie each file to the items (containers) that reference it, and
 * decides what happens to a file once no locator points at it. Creation and deletion go through
 * the add and delete services under the File Administrators identity, while lookups are passed to
 * the data layer. After locators are removed,
 * DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer looks for files left with no locator at
 * all. Depending on a server variable, those files are either deleted or attached to the orphaned
 * files container. RemoveFilesFromOrphanedAndGlobalFilesContainers drops locators to the global
 * and orphaned containers for files that callers have just linked to real items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core.Files
{
    internal class FileContainerLocator : IFileContainerLocator
    {
        internal const string FileContainerLocatorItemTypeName = "FileContainerLocator";
        /// <summary>
        /// Container id given to locators of files that no item references;
        /// RemoveFilesFromOrphanedAndGlobalFilesContainers and ReplaceFile both match against it
        /// with exact string comparison.
        /// </summary>
        internal const string OrphanedFilesContainerId = "7FCC332AE14D4556A9F8F76585CFCE16";
        /// <summary>
        /// Locators with this container id are removed, together with orphaned ones, when a file is
        /// attached to a real item.
        /// </summary>
        internal const string GlobalFilesContainerId = "264BF59008574F2FA38AF306AF7889CE";

        private readonly IAddItem _addItem;
        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        private readonly IDelete _deleteItem;
        private readonly IErrorLookup _errorLookup;
        private readonly IFileContainerLocatorDataLayer _dataLayer;
        private readonly IInnovatorVariables _innovatorVariables;
        private readonly ISecurityPermissions _secPermissions;

        public FileContainerLocator(
            IAddItem addItem,
            ICacheItemType cacheItemType,
            IDatabase database,
            IDelete deleteItem,
            IErrorLookup errorLookup,
            IFileContainerLocatorDataLayer dataLayer,
            IInnovatorVariables innovatorVariables,
            ISecurityPermissions secPermissions)
        {
            _addItem = addItem;
            _cacheItemType = cacheItemType;
            _database = database;
            _deleteItem = deleteItem;
            _errorLookup = errorLookup;
            _dataLayer = dataLayer;
            _innovatorVariables = innovatorVariables;
            _secPermissions = secPermissions;
        }

        /// <inheritdoc />
        public void CheckAndDeleteUnusedFileContainerLocators(string sourceId, string propName)
        {
            // sourceId is matched against the container type id, not the container item id, and
            // propName against the locator's property name.
            IList<FileContainerLocatorInfo> fileContainerLocators = _dataLayer.GetLocatorsByContainer(sourceId, propName);
            if (fileContainerLocators.Count == 0)
            {
                return;
            }

            // The locators are deleted before the follow-up checks so that the later search for
            // remaining locators no longer finds them.
            _deleteItem.DeleteItem(FileContainerLocatorItemTypeName, fileContainerLocators.Select(x => x.Id).ToArray());

            // File ids and container ids of the removed locators are passed as two parallel
            // arrays; only the file ids the data layer returns go on to the orphan handling.
            string[] fileIdsWithoutSpecificContainer = _dataLayer.GetFileIdsWithoutSpecificContainers(fileContainerLocators.Select(x => x.FileId).ToArray(), fileContainerLocators.Select(x => x.ContainerId).ToArray());
            if (fileIdsWithoutSpecificContainer.Length != 0)
            {
                DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer(fileIdsWithoutSpecificContainer);
            }
        }

        /// <inheritdoc />
        public void DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer(ICollection<string> fileIds)
        {
            var innDB = _database.InnDatabase;
            var criteria = new ItemCriteria(_errorLookup, "file_id", fileIds.ToArray());
            var parameters = new InnovatorDBCommandParameterCollection(criteria);
            // FORCESEEK asks SQL Server to use an index seek; the query returns each listed file
            // that still has at least one locator.
            string queryText = $@" SELECT DISTINCT file_id 
 FROM {innDB.GetTableName(FileContainerLocatorItemTypeName)} WITH(FORCESEEK) 
 WHERE {criteria.SqlClause}";
            // Distinct matters because List.Remove drops only the first match: with input {A, B,
            // A} and a locator still existing for A, the list becomes {A, B} and then {B}, so only
            // B is handled.
            var candidatesForDeleteOrOrphanUnderControl = new List<string>(fileIds.Distinct());
            var dataSet = innDB.ExecuteSelectCommand(queryText, parameters);
            while (!dataSet.Eof)
            {
                string fileId = (string)dataSet["file_id"];
                candidatesForDeleteOrOrphanUnderControl.Remove(fileId);
                dataSet.MoveNext();
            }

            // Every listed file is still referenced somewhere, so nothing is deleted or orphaned.
            if (candidatesForDeleteOrOrphanUnderControl.Count == 0)
            {
                return;
            }

            // Any value other than the exact string "1", compared ordinally, leads to the orphan
            // branch, so values such as "true" or " 1" do not delete files.
            if (string.Equals("1", _innovatorVariables.GetVariableValue("Force.Delete.Orphaned.Files", "0"), StringComparison.Ordinal))
            {
                // The File items are deleted under the File Administrators identity, whose grant
                // is scoped by the using block.
                using (_secPermissions.GrantIdentity(SysIdentities.FileAdministrators))
                {
                    _deleteItem.DeleteItem("File", candidatesForDeleteOrOrphanUnderControl.ToArray());
                }
            }
            else
            {
                for (int index = 0; index < candidatesForDeleteOrOrphanUnderControl.Count; ++index)
                {
                    // Each unreferenced file gets a new locator to the orphaned files container,
                    // so it keeps at least one locator instead of being removed.
                    CreateFileContainerLocatorToSystemFileContainer(OrphanedFilesContainerId, candidatesForDeleteOrOrphanUnderControl[index]);
                }
            }
        }

        /// <inheritdoc />
        public void CreateFileContainerLocatorToSystemFileContainer(string containerId, string fileId)
        {
            // The container type id is the cached id of the SystemFileContainer item type, and the
            // new locator gets an empty property name.
            ItemTypeInfo itemTypeOfSystemFiles = _cacheItemType.GetItemType(CriteriaType.Name, "SystemFileContainer");
            CreateFileContainerLocator(itemTypeOfSystemFiles.Id, containerId, string.Empty, fileId);
        }

        /// <inheritdoc />
        public void CreateFileContainerLocator(
            string containerTypeId,
            string containerId,
            string containerPropertyName,
            string fileId)
        {
            var itemDoc = BaseXml.CreateNewXMLDocument();
            var result = BaseXml.CreateNewXMLDocument();
            // doGetItem='0' asks the add not to read the new item back; the result document serves
            // only for the fault check below.
            itemDoc.LoadXml($"<Item type='FileContainerLocator' action='add' doGetItem='0'><file_id>{fileId}</file_id><container_id>{containerId}</container_id><container_type_id>{containerTypeId}</container_type_id><container_property_name>{containerPropertyName}</container_property_name></Item>");
            using (_secPermissions.GrantIdentity(SysIdentities.FileAdministrators))
            {
                _addItem.AddItem(itemDoc, result);
                // A fault in the result is raised as an exception, so the add either succeeds or
                // throws.
                if (Soap.HasAnyFault(result))
                {
                    throw new InnovatorServerException(result);
                }
            }
        }

        /// <inheritdoc />
        public void RemoveFilesFromOrphanedAndGlobalFilesContainers(IEnumerable<string> fileIds)
        {
            // All locators of the given files are loaded, and only those whose container is the
            // global or the orphaned container are kept; locators to ordinary items stay
            // untouched.
            string[] fileContainerLocatorIds = _dataLayer.GetByFileId(fileIds.ToArray())
                .Where(x => string.Equals(x.ContainerId, GlobalFilesContainerId, StringComparison.Ordinal) ||
                            string.Equals(x.ContainerId, OrphanedFilesContainerId, StringComparison.Ordinal))
                .Select(y => y.Id).ToArray();

            // Nothing is deleted when none of the files sat in those two containers.
            if (fileContainerLocatorIds.Length != 0)
            {
                using (_secPermissions.GrantIdentity(SysIdentities.FileAdministrators))
                {
                    _deleteItem.DeleteItem(FileContainerLocatorItemTypeName, fileContainerLocatorIds);
                }
            }
        }

        /// <inheritdoc />
        public IList<FileContainerLocatorInfo> GetByFileId(string[] fileIds)
        {
            return _dataLayer.GetByFileId(fileIds);
        }

        /// <inheritdoc />
        public void DeleteFileContainerLocator(string whereClause)
        {
            var itemDoc = BaseXml.CreateNewXMLDocument();
            var result = BaseXml.CreateNewXMLDocument();
            Identity fileAdministrators = Identity.GetByName("File Administrators");
            using (_secPermissions.GrantIdentity(fileAdministrators))
            {
                // The caller's whereClause becomes the where attribute of a delete request and
                // selects which locators are removed; a fault in the result is thrown.
                itemDoc.LoadXml($"<Item type=\"FileContainerLocator\" action=\"delete\" where=\"{whereClause}\" />");
                _deleteItem.DeleteItem(itemDoc, result);
                if (Soap.HasAnyFault(result))
                {
                    throw new InnovatorServerException(result);
                }
            }
        }

        /// <inheritdoc />
        public IList<FileContainerLocatorInfo> GetByContainer(string[] containerIds)
        {
            return _dataLayer.GetByContainer(containerIds);
        }

        /// <inheritdoc />
        public void DeleteFileContainerLocator(string[] locatorIdsToDelete)
        {
            Identity fileAdministrators = Identity.GetByName("File Administrators");
            using (_secPermissions.GrantIdentity(fileAdministrators))
            {
                // Deletes locators by id only; files they pointed to are not checked here, so
                // callers such as FileManager.DeleteFilesFromItem follow up with the orphan
                // handling.
                _deleteItem.DeleteItem(FileContainerLocatorItemTypeName, locatorIdsToDelete);
            }
        }

        /// <inheritdoc />
        public IInnovatorDataSet GetByCriteria(string fileId, string containerId, string containerTypeId, string containerPropertyName)
        {
            // Returns the raw data set; FileManager only tests it for Eof to see whether a
            // matching locator exists.
            return _dataLayer.GetByCriteria(fileId, containerId, containerTypeId, containerPropertyName);
        }
    }
}
