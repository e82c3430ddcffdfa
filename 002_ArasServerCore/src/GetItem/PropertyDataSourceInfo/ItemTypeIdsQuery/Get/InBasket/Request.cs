/*
 * Input to the in-basket builder: the item type whose related ids are walked and the property
 * name.
 */
namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.ItemTypeIdsQuery.Get.InBasket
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
