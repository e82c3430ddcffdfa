/*
 * Resolves a controlled item type row to its cached ItemTypeInfo by reading the row's RELATED_ID,
 * with string.Empty as the fallback argument, and looking it up by id in the item type cache.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class MacControlledItemTypeMapper
    {
        private readonly ICacheItemType _cacheItemType;

        public MacControlledItemTypeMapper(ICacheItemType cacheItemType)
        {
            _cacheItemType = cacheItemType;
        }

        public ItemTypeInfo Map(IInnovatorDataSet macControlledItemTypeDataSet)
        {
            var related_id = (string)macControlledItemTypeDataSet["RELATED_ID", string.Empty];
            return _cacheItemType.GetItemType(CriteriaType.Id, related_id);
        }
    }
}
