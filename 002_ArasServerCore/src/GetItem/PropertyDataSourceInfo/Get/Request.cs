/*
 * Input to the Get query: the item type whose table is read and the names of its properties that
 * lack a data source.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get
{
    internal class Request
    {
        public Request(ItemTypeInfo itemTypeInfo, List<string> propertyNamesWithoutDataSourceInfo)
        {
            ItemTypeInfo = itemTypeInfo;
            PropertyNamesWithoutDataSourceInfo = propertyNamesWithoutDataSourceInfo;
        }

        public ItemTypeInfo ItemTypeInfo { get; }

        public List<string> PropertyNamesWithoutDataSourceInfo { get; }
    }
}
