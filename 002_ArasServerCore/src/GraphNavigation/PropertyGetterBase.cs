/*
 * Base for property value builders, with static helpers that resolve an item's type name and icon.
 * They prefer a supplied item type description and fall back to the item itself.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation
{
    public abstract class PropertyGetterBase
    {
        public abstract string GetValue(IList<Item> items, string propertyName, string valueTemplate, ItemTypeInfo itemType);

        public static string GetTypeOrAlias(Item item)
        {
            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // The type attribute is used when non-empty; otherwise the alias attribute is
            // returned.
            string type = item.getType();
            if (!string.IsNullOrEmpty(type))
            {
                return type;
            }

            return item.getAttribute("alias");
        }

        public static string GetItemIcon(Item item, ItemTypeInfo itemType)
        {
            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if(itemType != null)
            {
                return itemType.LargeIcon;
            }

            // Without a description, the icon comes from a keyed-name lookup of the ItemType named
            // by the item's type or alias. A lookup that finds nothing has no node and yields an
            // empty string.
            var itemTypeItem = item.getInnovator().getItemByKeyedName("ItemType", PropertyGetterBase.GetTypeOrAlias(item));
            
            if(itemTypeItem.node == null)
            {
                return string.Empty;
            }

            return itemTypeItem.getProperty("large_icon");
        }

        public static string GetItemTypeName(Item item, ItemTypeInfo itemType)
        {
            if (itemType != null)
            {
                return itemType.Name;
            }

            if (item != null)
            {
                return PropertyGetterBase.GetTypeOrAlias(item);
            }

            return string.Empty;
        }
    }
}
