/*
 * Declares two operations: adding file container locators for item ids of one item type, and
 * deleting files from items by id.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileManager
    {
        void AddFileContainerLocators(ItemTypeInfo itemTypeInfo, string[] itemIdsList);
        void DeleteFilesFromItem(IReadOnlyList<string> itemIds);
    }
}
