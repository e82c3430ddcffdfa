/*
 * Takes an item type and its selected columns and returns a map from string keys to string lists
 * about properties with an empty data source.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo
{
    internal interface IPropertyDataSourceInfo
    {
        Dictionary<string, List<string>>
            GetInformationAboutForPropertiesWithEmptyDataSource(
                ItemTypeInfo itemTypeInfo,
                IReadOnlyList<SelectedColumnInfo> allColumnsInfo);
    }
}
