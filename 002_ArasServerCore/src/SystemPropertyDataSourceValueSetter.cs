/*
 * After the base setter stores the data source property, adds a keyed_name attribute for Property
 * and xPropertyDefinition items. The data source id is resolved through the list cache, the
 * sequence cache or a single-item fetch, chosen by the row's data_type. Each step that finds
 * nothing to resolve returns early and leaves the base value alone.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;

namespace Aras.Server.Core
{
  internal class SystemPropertyDataSourceValueSetter : PropertyItemValueSetter
  {
    internal const string FakedDataSource = "00000000000000000000000000000000";

    internal SystemPropertyDataSourceValueSetter(ItemPropertyInfo propertyInfo)
      : base(propertyInfo)
    {
    }

    internal override void SetToItemObject(
      ItemObject itemObj,
      ICacheItemType cacheItemType,
      ICacheLifecycle cacheLifecycle,
      ICacheList cacheList,
      ICacheProperties cacheProperties,
      ICacheSequence cacheSequence,
      IErrorLookup errorLookup,
      IGetItem getItem,
      IGuidModule guid,
      DataSetReaderOptions options,
      SelectedColumnInfo columnInfo,
      IInnovatorDataSet rs,
      ItemTypeInfo itemType,
      string columnAlias)
    {
      base.SetToItemObject(itemObj, cacheItemType, cacheLifecycle, cacheList, cacheProperties, cacheSequence, errorLookup, getItem, guid, options, columnInfo, rs, itemType, columnAlias);

      // An unknown property is left exactly as the base setter made it.
      if (itemObj.Property(columnAlias).IsUnknown)
      {
        return;
      }

      // Raw data source id, read from the column under the query builder's alias.
      string dataSourceId = rs[PropertyInfoExtensions.GetSqlQueryBuilderInstance(this.PropertyInfo).GetColumnAlias(columnAlias), null]?.ToString();

      // An empty id or the FakedDataSource value means there is nothing to resolve.
      if (string.IsNullOrEmpty(dataSourceId) || string.Equals(dataSourceId, SystemPropertyDataSourceValueSetter.FakedDataSource, System.StringComparison.Ordinal))
      {
        return;
      }

      // Rows of any other item type get no keyed_name.
      if (!string.Equals("Property", itemType.Name, StringComparison.Ordinal) &&
          !string.Equals("xPropertyDefinition", itemType.Name, StringComparison.Ordinal))
      {
        return;
      }

      string propertyDataType = rs.GetValue<string>("data_type");

      string keyedName = null;

      // These data_type checks are ordinal and case-sensitive. The values list, color list, filter
      // list and mv_list all resolve through the list cache, and a list not found leaves keyedName
      // null.
      if (string.Equals("list", propertyDataType)
        || string.Equals("color list", propertyDataType)
        || string.Equals("filter list", propertyDataType)
        || string.Equals("mv_list", propertyDataType))
      {
        keyedName = cacheList.GetList(dataSourceId, CriteriaType.Id)?.KeyedName;
      }
      else if (string.Equals("sequence", propertyDataType))
      {
        keyedName = cacheSequence.GetSequenceInfo(dataSourceId).KeyedName;
      }
      else if (string.Equals("foreign", propertyDataType))
      {
        // For foreign, the item with the data source id is fetched under the current item type's
        // name. A SOAP fault or a null response item leaves keyedName null.
        var xmlFullQueryResult = BaseXml.CreateNewXMLDocument();
        getItem.GetSingleItem(itemType.Name, dataSourceId, null, xmlFullQueryResult);

        if (!Soap.HasAnyFault(xmlFullQueryResult))
        {
          var xmlResultItem = Soap.GetNotNullResponseItem(xmlFullQueryResult, errorLookup);
          if (xmlResultItem != null)
          {
            keyedName = XmlItem.GetItemProperty(xmlResultItem, "keyed_name");
          }
        }
      }

      // Any other data_type, or an empty keyed name, adds no attribute.
      if (!string.IsNullOrEmpty(keyedName))
      {
        itemObj.Property(columnAlias).Attributes["keyed_name"] = keyedName;
      }
    }
  }
}
