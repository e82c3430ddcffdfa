/*
 * Contract for finding type ids for item-typed properties that have no data source on a given item
 * type.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.GetItem.PropertyDataSourceInfo
{
    internal interface IPropertyDataSourceInfo
    {
        Dictionary<string, List<string>> GetInformationAboutForPropertiesWithEmptyDataSource(
            ItemTypeInfo itemTypeInfo,
            IReadOnlyList<SelectedColumnInfo> allColumnsInfo);
    }
}
