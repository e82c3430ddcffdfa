using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    /// <summary>
    /// Value setter for federated properties; the dataset row is never read, so the item gets no
    /// stored value from it.
    /// </summary>
    internal class PropertyFederatedValueSetter : PropertyInfoValueSetter
    {
        internal PropertyFederatedValueSetter(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        internal override void SetToItemObject(ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, DataSetReaderOptions options, SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
        {
            // do nothing as the data is actually processed by accessing the federated
            // server at time the property is accessed.
        }
    }
}
