/*
 * Sets the current state property on an item. When the stored state id is found in the lifecycle
 * cache, it also adds the state's name as a "name" attribute.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
  internal class SystemPropertyCurrentStateValueSetter : PropertyItemValueSetter
  {
    internal SystemPropertyCurrentStateValueSetter(ItemPropertyInfo propertyInfo)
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
      string prop_name)
    {
      // The base setter runs first, and the name attribute is then added to the property it set.
      base.SetToItemObject(itemObj, cacheItemType, cacheLifecycle, cacheList, cacheProperties, cacheSequence, errorLookup, getItem, guid, options, columnInfo, rs, itemType, prop_name);

      // Reads the raw column under the alias given by the property's query builder, with null
      // passed as the default.
      string lifecycleStateId = rs[PropertyInfoExtensions.GetSqlQueryBuilderInstance(this.PropertyInfo).GetColumnAlias(prop_name), null]?.ToString();

      var lifeCycleStateInfo = cacheLifecycle.GetLCSInfo(lifecycleStateId);
      // An unknown state id leaves the property without a name attribute.
      if (lifeCycleStateInfo != null)
      {
        itemObj.Property(prop_name).Attributes.Add("name", lifeCycleStateInfo.Name);
      }
    }
  }
}
