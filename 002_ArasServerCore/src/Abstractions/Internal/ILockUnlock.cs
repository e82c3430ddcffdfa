/*
 * Locks and unlocks items, either from request documents with a response document or from an item
 * type with ids or criteria, and tests whether an item is locked by a given user or by anyone.
 * Bulk members unlock listed items or all locked items.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ILockUnlock
    {
        void LockItem(XmlDocument itemDom, XmlDocument responseDom);
        void LockItem(ItemTypeInfo itemType, ItemCriteria itemCriteria, XmlElement inItem, XmlDocument responseDom, bool ignoreLockSettingsOnLCState);
        /// <summary>
        /// lockUnlockItemAdditionalInfo defaults to null, so callers that have no extra information
        /// can leave it out.
        /// </summary>
        void UnlockItem(XmlDocument itemDom, XmlDocument responseDom, LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo = null);
        bool IsLocked(string itemTypeId, string itemId, XmlDocument outDom);
        bool IsLocked(ItemTypeInfo itemType, string itemId, string lockedById);
        bool IsLockedByAny(string itemTypeId, string itemId);
        void UnlockItems(ItemTypeInfo itemType, IList<string> idList, XmlDocument itemDom, XmlDocument outDom);
        void UnlockItems(ItemTypeInfo itemType, IList<string> idlist);
        void UnlockAllLockedItems();
        void UnlockAll(XmlDocument outDom);
    }
}
