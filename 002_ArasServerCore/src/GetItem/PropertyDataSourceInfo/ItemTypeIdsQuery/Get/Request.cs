/*
 * Input to the dispatching query: the item type to inspect and the property name.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get
{
    internal class Request
    {
        public string PropName;
        public ItemTypeInfo ItemTypeInfo;

        public Request(ItemTypeInfo itemTypeInfo, string propName)
        {
            ItemTypeInfo = itemTypeInfo;
            PropName = propName;
        }
    }
}
