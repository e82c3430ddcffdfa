/*
 * From the selected columns, collects the names of non-system properties of data type item that
 * have an empty DataSource. It then asks the Get query which item type ids those properties
 * reference. It returns null when no property qualifies.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo
{
    internal class PropertyDataSourceInfo : IPropertyDataSourceInfo
    {
        private readonly IQuery<Get.Request, Get.Response> _getDataSourcesQuery;

        public PropertyDataSourceInfo(
            IQuery<Get.Request, Get.Response> getDataSourcesQuery)
        {
            _getDataSourcesQuery = getDataSourcesQuery;
        }

        public Dictionary<string, List<string>> GetInformationAboutForPropertiesWithEmptyDataSource(
            ItemTypeInfo itemTypeInfo,
            IReadOnlyList<SelectedColumnInfo> allColumnsInfo)
        {
            List<string> propertyNames = new List<string>(allColumnsInfo.Count);

            foreach (SelectedColumnInfo selectedColumnInfo in allColumnsInfo)
            {
                PropertyInfo propertyInfo = selectedColumnInfo.Prop;

                // System properties are skipped even when they are item-typed.
                if(propertyInfo.IsSystem)
                    continue;

                if (propertyInfo.DataType != InnovatorDataType.item_)
                    continue;

                // Only properties without a declared DataSource need their item type ids read from
                // the data.
                if (!string.IsNullOrEmpty(propertyInfo.DataSource))
                    continue;

                propertyNames.Add(propertyInfo.Name);
            }

            // Null rather than an empty dictionary tells the caller there was nothing to look up,
            // and no SQL runs.
            if(!propertyNames.Any())
                return null;

            return _getDataSourcesQuery
                    .Ask(new Get.Request(itemTypeInfo, propertyNames))
                    .PropertiesWithDataSourceInfo;
        }        
    }
}
