/*
 * Declares two data-layer lookups that return string arrays: one keyed by a read-only list of ids,
 * one by a single item type id.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileContainerItemsDataLayer
    {
        string[] GetFileContainerItemsMorphaeIds(IReadOnlyList<string> relatedItemTypeIds);
        string[] GetInstancesOfItemType(string itemTypeId);
    }
}
