/*
 * Picks, from the selected columns, the non-system properties of item data type that have no data
 * source, and asks the Get query for their type ids. When no column qualifies it returns null and
 * the database is not queried.
 */
using Aras.Server.Core.GetItem.PropertyDataSourceInfo.Get;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo
{
    internal class PropertyDataSourceInfo: IPropertyDataSourceInfo
    {
        private readonly IQuery<Get.Request, Get.Response> _getDataSourcesQuery;

        public PropertyDataSourceInfo(IQuery<Get.Request, Get.Response> getDataSourcesQuery)
        {
            _getDataSourcesQuery = getDataSourcesQuery;
        }

        public Dictionary<string, List<string>> GetInformationAboutForPropertiesWithEmptyDataSource(
            ItemTypeInfo itemTypeInfo,
            IReadOnlyList<SelectedColumnInfo> allColumnsInfo)
        {
            var propertyNames = new List<string>(allColumnsInfo.Count);
            foreach (SelectedColumnInfo selectedColumnInfo in allColumnsInfo)
            {
                var prop = selectedColumnInfo.Prop;
                // System properties and properties of any other data type are skipped before the
                // data source is checked.
                if (prop.IsSystem || prop.DataType != InnovatorDataType.item_)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(prop.DataSource))
                {
                    propertyNames.Add(prop.Name);
                }
            }

            // Null here means no candidates; a non-null result may still map some keys to null.
            if (!propertyNames.Any())
            {
                return null;
            }

            var dataSourcesQueryResponse = _getDataSourcesQuery.Ask(new Get.Request(
                itemTypeInfo,
                propertyNames));

            return dataSourcesQueryResponse.PropertiesWithDataSourceInfo;
        }
    }
}
