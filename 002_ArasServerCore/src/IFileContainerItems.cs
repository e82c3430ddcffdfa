/*
 * Declares an internal contract with add and remove calls for a single item type id, a batch
 * remove that takes an id array, and a lookup that returns ids.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileContainerItems
    {
        void RemoveItemTypeFromFileContainerItemsIfNeeded(string itemTypeId);
        void AddItemTypeToFileContainerItemsIfNeeded(string itemTypeId);
        string[] GetFileContainerItemsMorphaeIds(string[] relatedItemTypeIds);
        void RemoveItemTypeFromFileContainerItems(string[] itemTypeIds);
    }
}
