/*
 * Before an item is added or updated, sets can_discover to 1 when can_get is 1. Each hook first
 * runs the base hook, which on add clears the error document, and then changes the request XML.
 * This means a later step in the same add or update sees the adjusted value.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Xml;

namespace Aras.Server.Core
{
    class ItemTypeAccessInfoEvents : ItemTypeInfoEvents
    {
        internal ItemTypeAccessInfoEvents(ItemTypeInfo itemTypeInfoModel) : base(itemTypeInfoModel) { }
        internal override void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup, IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction, ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
        {
            base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType, cacheProperties, cache, guid);
            // This runs after the base call, so base processing sees the request as sent, and the
            // value is forced only afterwards.
            SetCanDiscoverPropertyForAccessIfNeed(item);
        }
        internal override void BeforeUpdate(UpdateItemInstructions instructions, XmlElement item, UpdatedItemInfoFromDb itemInfoFromDb, IDatabase db, IErrorLookup errorLookup, ITransaction transaction, ICache cache, IDelete deleteItem, IAddItem addItem, IGetItem getItem, IPermissions permissions, IGuidModule guid, ITokenProtectedFunctions tokenProtectedFunctions, IPropertyValidator propertyValidator)
        {
            base.BeforeUpdate(instructions, item, itemInfoFromDb, db, errorLookup, transaction, cache, deleteItem, addItem, getItem, permissions, guid, tokenProtectedFunctions, propertyValidator);
            SetCanDiscoverPropertyForAccessIfNeed(item);
        }

        /// <summary>
        /// This only changes a can_discover child that is already there. If the request leaves out
        /// can_discover, no node is created, and if can_get is missing or not "1", can_discover
        /// keeps whatever value was sent.
        /// </summary>
        private static void SetCanDiscoverPropertyForAccessIfNeed(XmlNode item)
        {
            XmlNode canGetPropNode = item.SelectSingleNode("can_get");
            if (canGetPropNode == null)
            {
                return;
            }
            // Only text equal to "1" counts. For example, "0", "true" or an empty can_get leaves
            // can_discover untouched.
            if (string.Equals(canGetPropNode.InnerText, "1", StringComparison.OrdinalIgnoreCase))
            {
                XmlNode canDiscoverPropNode = item.SelectSingleNode("can_discover");
                if (canDiscoverPropNode != null)
                {
                    // Set can_discover = 1 if can_get = 1
                    canDiscoverPropNode.InnerText = "1";
                }
            }
        }
    }
}
