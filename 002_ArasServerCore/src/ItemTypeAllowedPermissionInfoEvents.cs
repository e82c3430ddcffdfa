/*
 * Queues a permission check on the transaction when an item's is_default flag is turned on or off.
 * On add, an is_default of exactly "1" queues the item's source_id with "1". On update, the value
 * sent by the client is compared with the value stored in the database for the same id, and only a
 * change queues a check. Turning it on queues "1" and turning it off queues "0".
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Xml;

namespace Aras.Server.Core
{
    class ItemTypeAllowedPermissionInfoEvents : ItemTypeInfoEvents
    {
        internal ItemTypeAllowedPermissionInfoEvents(ItemTypeInfo itemTypeInfoModel) : base(itemTypeInfoModel) { }

        internal override void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup, IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
        {
            base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType, cacheProperties, cache, guid);
            string isDefault = BaseXml.GetNodeElement(item, "is_default");

            // The ordinal match means only the exact text "1" triggers the check. A value such as
            // "true", " 1" or a missing is_default queues nothing on add.
            if (string.Equals(isDefault, "1", StringComparison.Ordinal))
            {
                string sourceId = BaseXml.GetNodeElement(item, "source_id");
                transaction.TransactionAddPermissionToCheck(sourceId, isDefault);
            }
        }
        internal override void BeforeUpdate(UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb, IDatabase db, IErrorLookup errorLookup, ITransaction transaction, ICache cache, IDelete deleteItem, IAddItem addItem, IGetItem getItem, IPermissions permissions, IGuidModule guid, ITokenProtectedFunctions tokenProtectedFunctions, IPropertyValidator propertyValidator)
        {
            base.BeforeUpdate(instructions, item, itemInfoFromDb, db, errorLookup, transaction, cache, deleteItem, addItem, getItem, permissions, guid, tokenProtectedFunctions, propertyValidator);

            var id = XmlItem.GetNotEmptyId(item, errorLookup);
            // This reads the stored is_default and source_id for this id. The stored flag is
            // needed to detect a change, and the stored source_id fills in for a missing one.
            IInnovatorDataSet existingIsDefaultValueAndSourceIdDataSet = getItem.GetItemInfoFromDatabase(ItemTypeInfoModel, new string[] { "is_default", "source_id" }, new ItemCriteria(errorLookup, "id", id));
            bool existingIsDefaultPropInDb = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(existingIsDefaultValueAndSourceIdDataSet["is_default", false]);
            // A missing or empty is_default in the request counts as off here.
            bool currentIsDefaultPropInClient = string.Equals(BaseXml.GetNodeElement(item, "is_default"), "1", StringComparison.Ordinal);
            string sourceId = BaseXml.GetNodeElement(item, "source_id");
            // When the request carries no source_id, the stored one is used, so the queued check
            // still names the item's source.
            if (string.IsNullOrEmpty(sourceId))
            {
                sourceId = (string)existingIsDefaultValueAndSourceIdDataSet["source_id"];
            }
            // For example, if the stored value is 0 and the client sends 1, a check is queued with
            // "1". If the client sends 1 over a stored 1, nothing is queued.
            if (currentIsDefaultPropInClient && !existingIsDefaultPropInDb)
            {
                transaction.TransactionAddPermissionToCheck(sourceId, "1");
            }
            // For example, if the stored value is 1 and the client sends 0 or omits is_default, a
            // check is queued with "0". If the stored value is 0 and the client sends 0, nothing
            // is queued.
            if (!currentIsDefaultPropInClient == true && existingIsDefaultPropInDb == true)
            {
                transaction.TransactionAddPermissionToCheck(sourceId, "0");
            }
        }
    }
}
