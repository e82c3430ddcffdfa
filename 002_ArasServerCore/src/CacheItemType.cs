/*
 * Resolves ItemTypeInfo by item type name or id through the base cache. A name is first turned
 * into an id by a cached ItemTypeIdInfo lookup. That id then keys the ItemTypeInfo entry, which
 * ItemTypeInfoCreator builds on a miss. The GetItemType overloads throw when nothing is found,
 * while the TryGetItemType overloads return null, and all of them share one private
 * implementation. Both info types are registered as Metadata-segment dependencies.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Xml;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.My;

    [CacheDependency(CacheSegmentType.Metadata, typeof(ItemTypeInfo))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(ItemTypeIdInfo))]
    internal class CacheItemType : ICacheItemType
    {
        private readonly IBaseCache _baseCache;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        public CacheItemType(IBaseCache baseCache, ICacheRelationshipType cacheRelationshipType, IDatabase database, IErrorLookup errorLookup, ISessionI18nProvider sessionI18NProvider)
        {
            _baseCache = baseCache;
            _cacheRelationshipType = cacheRelationshipType;
            _database = database;
            _errorLookup = errorLookup;
            _sessionI18NProvider = sessionI18NProvider;
        }

        public ItemTypeInfo GetItemType(XmlElement item)
        {
            CriteriaType criteriaType;

            // The "type" attribute, a name, wins over "typeId". An element carrying both is looked
            // up by name, and one carrying neither is rejected with
            // NeitherTypeNorTypeIdIsSpecifiedException.
            var criteria = item.GetAttribute("type");
            if (!string.IsNullOrEmpty(criteria))
            {
                criteriaType = CriteriaType.Name;
            }
            else
            {
                criteria = item.GetAttribute("typeId");
                if (!string.IsNullOrEmpty(criteria))
                {
                    criteriaType = CriteriaType.Id;
                }
                else
                {
                    throw NeitherTypeNorTypeIdIsSpecifiedException.Create(_errorLookup, new FailedItemDetails(item));
                }
            }

            // The element is passed on so that a not-found exception can describe it.
            return this.GetItemTypeFromCache_Implementation(criteriaType, criteria, true, item);
        }

        public ItemTypeInfo GetItemType(CriteriaType criteriaType, string criteria)
        {
            return this.GetItemTypeFromCache_Implementation(criteriaType, criteria, true);
        }

        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria)
        {
            return this.GetItemTypeFromCache_Implementation(criteriaType, criteria, false);
        }

        public ItemTypeInfo TryGetItemType(CriteriaType criteriaType, string criteria, bool doCacheNullValue)
        {
            return this.GetItemTypeFromCache_Implementation(criteriaType, criteria, false, null, doCacheNullValue);
        }

        private ItemTypeInfo GetItemTypeFromCache_Implementation(CriteriaType criteriaType, string criteria, bool throwExceptionIfNotFound, XmlElement contextItem = null, bool doCacheNullValue = false)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException(nameof(criteria));
            }

            // An empty criteria throws ItemTypeNotFoundException even from the Try overloads,
            // because this check ignores throwExceptionIfNotFound; a null one has already thrown
            // ArgumentNullException.
            if (string.IsNullOrEmpty(criteria))
            {
                throw ItemTypeNotFoundException.Create(_errorLookup, criteriaType, criteria, contextItem);
            }

            string itemTypeId;
            if (criteriaType == CriteriaType.Name)
            {
                // Caching null values is allowed only for lookups by id. By name it is rejected
                // before the cache is touched.
                if (doCacheNullValue)
                {
                    throw new NotSupportedException("The ability to cache Null values by Name criteria is not supported.");
                }

                // Returns null when the name has no id, which skips the ItemTypeInfo lookup below.
                itemTypeId = this.GetItemTypeId(criteria);
            }
            else if (criteriaType == CriteriaType.Id)
            {
                itemTypeId = criteria;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(criteriaType));
            }

            var itemTypeInfo = default(ItemTypeInfo);
            if (itemTypeId != null)
            {
                // doCacheNullValue selects CacheDriver<ItemTypeInfo> instead of
                // CacheDriverNotNull. Both take the key list and the factory delegate, so the call
                // below is the same either way.
                var fromCacheFunc = doCacheNullValue ? (Func<System.Collections.ArrayList, GetCacheableValueForCache<ItemTypeInfo>, ItemTypeInfo>)_baseCache.CacheDriver<ItemTypeInfo> : _baseCache.CacheDriverNotNull;

                itemTypeInfo = fromCacheFunc(
                         ItemTypeInfo.GetKey(itemTypeId),
                         list => ItemTypeInfoCreator.GetInstance(itemTypeId, this,
                            _cacheRelationshipType, _database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));
            }

            // Null here means either that the name had no id or that the driver yielded nothing
            // for the id. Only the throwing overloads turn that into ItemTypeNotFoundException.
            if (throwExceptionIfNotFound && itemTypeInfo == null)
            {
                throw ItemTypeNotFoundException.Create(_errorLookup, criteriaType, criteria, contextItem);
            }

            return itemTypeInfo;
        }

        /// <summary>
        /// Returns the Value of the cached ItemTypeIdInfo for the name, or null when the driver
        /// yields no entry.
        /// </summary>
        public string GetItemTypeId(string name)
        {
            return _baseCache.CacheDriverNotNull(
                ItemTypeIdInfo.GetKey(name),
                list => ItemTypeIdInfo.GetInstance(name, _database.InnDatabase))?.Value;
        }
    }
}
