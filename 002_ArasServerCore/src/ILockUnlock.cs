/*
 * Declares locking and unlocking of items. Lock checks work by item type id or by ItemTypeInfo.
 * Unlock overloads work over id lists, over ids paired with a locked-by id, or over every locked
 * item.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ILockUnlock
    {
        void LockItem(XmlDocument itemDom, XmlDocument responseDom);
        void LockItem(ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlElement inItem, XmlDocument responseDom, bool ignoreLockSettingsOnLCState);
        /// <summary>
        /// lockUnlockItemAdditionalInfo defaults to null, so callers may pass only the two
        /// documents.
        /// </summary>
        void UnlockItem(XmlDocument itemDom, XmlDocument responseDom, LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo = null);
        void UnlockItems(ItemTypeInfo itemType, IList<string> idlist, XmlDocument inDom);
        bool IsLocked(string itemTypeId, string itemId, XmlDocument outDom);
        bool IsLocked(ItemTypeInfo itemType, string itemId, string lockedById);
        bool IsLockedByAny(string itemTypeId, string itemId);
        void UnlockItems(ItemTypeInfo itemType, Dictionary<string, string> itemIdsAndLockedById, XmlDocument itemDom);
        void UnlockItems(ItemTypeInfo itemType, IList<string> idlist);
        void UnlockAllLockedItems();
        void UnlockAll(XmlDocument outDom);
    }
}
