/*
 * Declares the data access used under locators. The GetByFileId, GetByContainer and GetByCriteria
 * signatures match those on IFileContainerLocator. It adds a query by container type and property,
 * a filter of file ids against container ids, and a query over an ItemCriteria array whose
 * ListDictionary of extra criteria defaults to null.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Aras.Server.Core.Files;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileContainerLocatorDataLayer
    {
        IList<FileContainerLocatorInfo> GetLocatorsByContainer(string containerTypeId, string containerPropertyName);
        string[] GetFileIdsWithoutSpecificContainers(string[] fileIds, string[] containerIds);
        IInnovatorDataSet GetInformationAboutFileContainerLocators(ItemCriteria[] itemCriteria, ListDictionary additionalCriteria = null);
        IList<FileContainerLocatorInfo> GetByFileId(string[] fileIds);
        IList<FileContainerLocatorInfo> GetByContainer(string[] containerIds);
        IInnovatorDataSet GetByCriteria(string fileId, string containerId, string containerTypeId, string containerPropertyName);
    }
}
