/*
 * Implements the edit action: resolve the ids the request targets, lock them, update them, unlock
 * them, then return either stub items or the refreshed items. The order is lock, update, fault
 * check, unlock. The update receives the resolved ids, while unlocking and the final read use the
 * ids returned in the update response. The request element's doGetItem attribute is set to 0
 * before locking and again before unlocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Options for one edit: the update settings, which are never null, and a flag forwarded to
    /// LockItem.
    /// </summary>
    internal class EditItemInstructions
    {
        internal UpdateItemInstructions UpdateInstructions;
        internal bool IgnoreLockSettingsOnLCState;

        internal EditItemInstructions() : this(new UpdateItemInstructions()){}

        internal EditItemInstructions(UpdateItemInstructions updateInstructions)
            :base()
        {
            UpdateInstructions = updateInstructions ?? throw new ArgumentNullException("updateInstructions");
        }
    }
    
    internal class EditItemModule : IEditItemModule
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly ILockUnlock _lockUnlock;
        private readonly IUpdateItem _updateItem;
        private readonly IDatabase _db;

        public EditItemModule(ICacheItemType cacheItemType, IErrorLookup errorLookup, IGetItem getItem, ILockUnlock lockUnlock, IUpdateItem updateItem, IDatabase db)
		{
            _cacheItemType = cacheItemType;
            _errorLookup = errorLookup;
            _getItem = getItem;
            _lockUnlock = lockUnlock;
            _updateItem = updateItem;
            _db = db;
		}

        public void EditItem(XmlDocument itemDom, XmlDocument responseDom)
        {
            EditItem(itemDom, new EditItemInstructions(), responseDom);       
        }

        public void EditItem(XmlDocument itemDom, EditItemInstructions instructions, XmlDocument responseDom)
        {
            EditItem_Implementation(itemDom, instructions, responseDom);
        }

        private void EditItem_Implementation(XmlDocument inDom, EditItemInstructions instructions, XmlDocument responseDom)
        {
            // The response is reset and its result element taken before any checks, so an early
            // return still leaves the response as MakeBordersImplementation built it.
            responseDom.LoadXml("<empty />");
            XmlElement resultItemsElement = Soap.MakeBordersImplementation(responseDom);
            if (instructions == null)
                throw new ArgumentNullException("instructions");
            
            XmlElement item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            ItemTypeInfo typeInfo = _cacheItemType.GetItemType(item);
            // The local doGetItem is the negation of the request flag. When the flag is false, id
            // and type stubs are appended; when it is true, full items are re-read at the end.
            bool doGetItem = !XmlItem.GetDoGetItemFlag(item);
            string[] ids = EditItem_GetIdsToProcess(typeInfo, item, instructions.UpdateInstructions.AllowUpdatePreviousGenerations);
            // Null means there is nothing to edit (an invalid id or idlist, or no match), and the
            // response stays as prepared above.
            if (ids == null)
                return;

            item.SetAttribute("doGetItem", "0");
            // Items that are already locked do not stop the edit; any other lock failure
            // propagates out.
            try
            {
                var criteria = new ItemCriteria(_errorLookup, "[ID]", ids);
                _lockUnlock.LockItem(typeInfo, criteria, item, responseDom, instructions.IgnoreLockSettingsOnLCState);
            }
            catch (ItemIsAlreadyLockedException)
            {
                //Ignore items that are already locked.
            }

            // Updates exactly the resolved ids. A fault in the response stops the method here,
            // before UnlockItems runs.
            _updateItem.UpdateItem_Implementation(inDom, responseDom, instructions.UpdateInstructions, ids);

            if (Soap.HasAnyFault(responseDom))
                throw new InnovatorServerException(responseDom);

            var updatedIds = new List<string>();
            XmlNodeList resultItems = Soap.GetResultNodeFromResponse(responseDom).SelectNodes("Item");
            
            // Collects the ids the update returned, in response order; they drive both unlocking
            // and the final read.
            for (int i = 0; i < resultItems.Count; i++)
            {
                string id = ((XmlElement) resultItems[i]).GetAttribute("id");
                updatedIds.Add(id);
                if (doGetItem)
                {
                    XmlElement item2 = BaseXml.AppendNewNode(resultItemsElement, "Item");
                    item2.SetAttribute("type", typeInfo.Name);
                    item2.SetAttribute("id", id);
                }
            }

            item.SetAttribute("doGetItem", "0");
            _lockUnlock.UnlockItems(typeInfo, updatedIds.ToArray(), inDom, null);
            
            // Rebuilds the response from the database. serverEvents="0" turns returned triggers
            // off, while any other value, including an absent one, keeps them. OrderResult then
            // sorts the items to match updatedIds.
            if (!doGetItem)
            {
                responseDom.RemoveAll();
                var withReturnedTriggers = !string.Equals(item.GetAttribute("serverEvents"), "0");
                _getItem.FillItem(typeInfo, updatedIds, withReturnedTriggers ? "1" : "0", null, null, null, responseDom);
                GetItemInternal.OrderResult(typeInfo, updatedIds, responseDom);
            }
        }

        /// <summary>
        /// Versionable types build a get query from id, idlist or where, in that priority, and run
        /// it through SQL, passing !allowUpdatePreviousGenerations to GetSelectSql. Other types
        /// resolve ids from the item's own criteria. Returns null for an invalid id or idlist or
        /// when nothing matches. On the versionable path, a request lacking id, idlist and where
        /// throws MissingCriteriaException.
        /// </summary>
        private string[] EditItem_GetIdsToProcess(ItemTypeInfo itemType, XmlElement item, bool allowUpdatePreviousGenerations)
        {
            string[] ids = null;
            XmlElement query;

            if (itemType.IsVersionable)
            {
                query = new XmlDocument().CreateElement("Item");
                query.SetAttribute("type", itemType.Name);
                query.SetAttribute("action", "get");
                IList<string> initialIdList = null;
                string id = item.GetAttribute("id");
                if (!string.IsNullOrEmpty(id))
                {
                    string validId = GuidModuleInternal.GetValidId(id, false);
                    if (string.IsNullOrEmpty(validId))
                        return null;

                    BaseXml.AppendNewNode(query, "id").InnerText = validId;
                }
                else
                {
                    string idList = item.GetAttribute("idlist");
                    if (!string.IsNullOrEmpty(idList))
                    {
                        string validIdList = GuidModuleInternal.GetValidIdList(idList, false);
                        if (string.IsNullOrEmpty(validIdList))
                            return null;

                        initialIdList = validIdList.Split(',');

                        XmlElement idElement = BaseXml.AppendNewNode(query, "id");
                        idElement.SetAttribute("condition", "in");
                        idElement.InnerText = validIdList;
                    }
                    else
                    {
                        string where = item.GetAttribute("where");
                        if (string.IsNullOrEmpty(where))
                            throw ServerExceptionFactory.Create(_errorLookup, typeof(MissingCriteriaException));

                        query.SetAttribute("where", where);
                    }
                }

                query.SetAttribute("select", "id");
                query.SetAttribute("orderBy", "id");

                var queryDataInfo = (QueryDataInfo)_getItem.GetSelectSql(itemType, query, !allowUpdatePreviousGenerations, true);
                Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet innDs = _db.InnDatabase.ExecuteSelectCommand(queryDataInfo);
                if (!innDs.Eof)
                {
                    // Reads RowsNumber rows, advancing the cursor after each; for example, three
                    // matches fill ids[0] to ids[2].
                    ids = new string[innDs.RowsNumber];
                    for (int i = 0; i < innDs.RowsNumber; i++)
                    {
                        ids[i] = innDs.GetValue<string>("id");
                        innDs.MoveNext();
                    }
                }

                // SQL results come back ordered by id, so for an idlist they are put back in the
                // caller's order; for example, idlist B,A returned as A,B becomes B,A. If the
                // validated list repeats an id, ToDictionary throws.
                if (initialIdList != null && ids != null)
                {
                    var initialIdIndexes = initialIdList.ToDictionary(id => id, id => initialIdList.IndexOf(id));
                    ids = ids.OrderBy(id => initialIdIndexes[id]).ToArray();
                }
            }
            else
            {
                // Works on a clone so the request element itself is not altered while its criteria
                // are evaluated.
                query = (XmlElement)item.CloneNode(true);
                try
                {
                    ids = _getItem.GetItemIdsByItemCriteria(query, itemType);
                }
                catch (ItemNotFoundException)
                {
                    ids = null;
                }
            }
            return ids;
        }
    }
}
