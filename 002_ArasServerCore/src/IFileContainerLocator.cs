/*
 * Declares operations on file container locators. A locator is created from a container type id, a
 * container id, a property name and a file id, or from a container id and a file id for the system
 * container. Lookups by file ids or container ids return lists of FileContainerLocatorInfo, while
 * the four-field criteria lookup returns a data set.
 */
using System.Collections.Generic;
using Aras.Server.Core.Files;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileContainerLocator
    {
        void CheckAndDeleteUnusedFileContainerLocators(string sourceId, string propName);
        void DeleteFilesOrMoveUnderControlOfOrphanedFilesContainer(ICollection<string> fileIds);
        void CreateFileContainerLocatorToSystemFileContainer(string containerId, string fileId);
        void CreateFileContainerLocator(string containerTypeId, string containerId, string containerPropertyName, string fileId);
        void RemoveFilesFromOrphanedAndGlobalFilesContainers(IEnumerable<string> fileIds);
        IList<FileContainerLocatorInfo> GetByFileId(string[] fileIds);
        IList<FileContainerLocatorInfo> GetByContainer(string[] containerIds);
        IInnovatorDataSet GetByCriteria(string fileId, string containerId, string containerTypeId, string containerPropertyName);
        /// <summary>
        /// Deletion has two overloads: one takes a where-clause string, the other an array of
        /// locator ids.
        /// </summary>
        void DeleteFileContainerLocator(string whereClause);
        void DeleteFileContainerLocator(string[] locatorIdsToDelete);
    }
}
