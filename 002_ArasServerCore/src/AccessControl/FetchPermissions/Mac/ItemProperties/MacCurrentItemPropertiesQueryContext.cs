/*
 * Inputs for the current item property query: property names mapped to the CLR type each value is
 * read as, the item type whose table is selected, and the ids to filter by, where an empty list
 * means no filter.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemProperties
{
    internal class MacCurrentItemPropertiesQueryContext
    {
        public IReadOnlyDictionary<string, Type> CurrentItemProperties { get; }
        public ItemTypeInfo ItemType { get; }
        public IEnumerable<string> IdList { get; }

        public MacCurrentItemPropertiesQueryContext(
            IReadOnlyDictionary<string, Type> currentItemProperties,
            ItemTypeInfo itemType,
            IEnumerable<string> idList)
        {
            CurrentItemProperties = currentItemProperties;
            ItemType = itemType;
            IdList = idList;
        }
    }
}
