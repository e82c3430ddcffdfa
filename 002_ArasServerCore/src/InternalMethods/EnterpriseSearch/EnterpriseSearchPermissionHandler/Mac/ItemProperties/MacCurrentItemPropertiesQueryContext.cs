/*
 * Holds the inputs for reading current item properties: a map from string key to System.Type, the
 * item type, and the ids of the items to read, each stored by reference exactly as the constructor
 * receives it.
 */
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemProperties
{
    internal class MacCurrentItemPropertiesQueryContext
    {
        public IReadOnlyDictionary<string, System.Type> CurrentItemProperties { get; }
        public ItemTypeInfo ItemType { get; }
        public IEnumerable<string> IdList { get; }

        public MacCurrentItemPropertiesQueryContext(IReadOnlyDictionary<string, System.Type> currentItemProperties, ItemTypeInfo itemType, IEnumerable<string> idList)
        {
            CurrentItemProperties = currentItemProperties;
            ItemType = itemType;
            IdList = idList;
        }
    }
}
