/*
 * Input to the standard builder: the item type naming the table and the property whose type-id
 * column is read.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.Standard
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
