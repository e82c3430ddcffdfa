/*
 * Serves xProperty definitions, xClassification trees, xClasses and per-ItemType lists from the
 * shared ICache, and builds entries from the Innovator database through loader callbacks. The
 * three batch lookups share one pattern. Ids become cache keys, and ICache.CacheDriver gets those
 * keys plus a loader. The loader turns keys back into ids, calls the matching GetInstance builder,
 * and rekeys the builder's string-keyed result as ArrayList keys run through
 * CacheHelper.AddLangCd2Keys. The single-item lookups and the full tree listing are built on the
 * batch lookups.
 */
using System.Collections;


namespace Aras.Server.Core
{
    /// <summary>
    /// Six attributes tie this class to the cached types it reads in the Metadata segment, each
    /// naming a GetItemTypeDependencies member on that type.
    /// </summary>
    [CacheDependency(CacheSegmentType.Metadata, typeof(XPropertyDefinitionCache), "GetItemTypeDependencies")]
    [CacheDependency(CacheSegmentType.Metadata, typeof(XClassificationTreeCache), "GetItemTypeDependencies")]
    [CacheDependency(CacheSegmentType.Metadata, typeof(XClassCache), "GetItemTypeDependencies")]
    [CacheDependency(CacheSegmentType.Metadata, typeof(ExplicitAllowedXPropertiesList), "GetItemTypeDependencies")]
    [CacheDependency(CacheSegmentType.Metadata, typeof(XItemTypeAllowedPropertyList), "GetItemTypeDependencies")]
    [CacheDependency(CacheSegmentType.Metadata, typeof(XClassificationTreeItemTypeRelationshipsList), "GetItemTypeDependencies")]
    internal class CacheXProperties : ICacheXProperties
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;
        /// <summary>
        /// Used only by GetExplicitAllowedXPropertiesList.
        /// </summary>
        private readonly Aras.Server.Core.Abstractions.Internal.II18NHelper _i18NHelper;
        /// <summary>
        /// Used only by GetXClasses, which passes it to XClassCache.GetInstance.
        /// </summary>
        private readonly ICacheInnovatorVariables _cacheInnovatorVariables;
        /// <summary>
        /// Supplies both the session i18n context handed to the GetInstance builders and the
        /// provider passed to CacheHelper.AddLangCd2Keys.
        /// </summary>
        private readonly ISessionI18nProvider _sessionI18NProvider;

        public CacheXProperties(
            ICache cache,
            IDatabase database,
            Aras.Server.Core.Abstractions.Internal.II18NHelper i18NHelper,
            ICacheInnovatorVariables cacheInnovatorVariables,
            ISessionI18nProvider sessionI18NProvider)
        {
            _cache = cache;
            _database = database;
            _i18NHelper = i18NHelper;
            _cacheInnovatorVariables = cacheInnovatorVariables;
            _sessionI18NProvider = sessionI18NProvider;
        }

        /// <summary>
        /// Returns definitions keyed by property id, and a null argument gives an empty dictionary
        /// without touching the cache. If the driver yields an id more than once, later entries
        /// overwrite earlier ones. An id missing from the driver's output is missing from the
        /// result.
        /// </summary>
        public IDictionary<string, PropertyInfo> GetXProperties(IEnumerable<string> propertyIds)
        {
            if (propertyIds is null)
            {
                return new Dictionary<string, PropertyInfo>();
            }

            // Lazy projection, so the keys are built only when CacheDriver enumerates them.
            var keys = propertyIds.Select(XPropertyDefinitionCache.GetKey);
            IDictionary<string, PropertyInfo> result = new Dictionary<string, PropertyInfo>();
            foreach (var (list, value) in _cache.CacheDriver<XPropertyDefinitionCache>(keys, keys =>
            {
                // The loader's parameter shadows the outer keys, and the keys it receives are
                // turned back into property ids for the database builder.
                var keysToIds = (IEnumerable<ArrayList> keys) => keys.Select(XPropertyDefinitionCache.GetPropertyIdFromKey).ToList();
                var simplifyResult = (IDictionary<string, XPropertyDefinitionCache> stringDictionary) =>
                {
                    IDictionary<ArrayList, XPropertyDefinitionCache> dictionary = new Dictionary<ArrayList, XPropertyDefinitionCache>();
                    foreach (var (key, value) in stringDictionary)
                    {
                        // Builder results are keyed by strings, so each key string is turned back
                        // into a key list and passed through AddLangCd2Keys before storing, giving
                        // the driver ArrayList keys.
                        var list = XPropertyDefinitionCache.GetKey(key);
                        CacheHelper.AddLangCd2Keys(list, _sessionI18NProvider);
                        dictionary[list] = value;
                    }

                    return dictionary;
                };

                // Unlike the tree and class builders, this builder also gets the database's
                // ItemBehaviorXPropertyExists value.
                return simplifyResult(XPropertyDefinitionCache.GetInstance(keysToIds(keys), _database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext(), _database.ItemBehaviorXPropertyExists));
            }))
            {
                // The id is read back from the key list, so the returned dictionary is keyed by
                // plain id rather than by cache key.
                result[XPropertyDefinitionCache.GetPropertyIdFromKey(list)] = value.Value;
            }

            return result;
        }

        /// <summary>
        /// Same flow as GetXProperties, for classification trees; the builder gets no extra flag.
        /// </summary>
        public IDictionary<string, XClassificationTreeInfo> GetXClassificationTrees(IEnumerable<string> treeIds)
        {
            if (treeIds is null)
            {
                return new Dictionary<string, XClassificationTreeInfo>();
            }

            var keys = treeIds.Select(XClassificationTreeCache.GetKey);
            IDictionary<string, XClassificationTreeInfo> result = new Dictionary<string, XClassificationTreeInfo>();
            foreach (var (list, value) in _cache.CacheDriver<XClassificationTreeCache>(keys, keys =>
            {
                var keysToIds = (IEnumerable<ArrayList> keys) => keys.Select(XClassificationTreeCache.GetTreeIdFromKey).ToList();
                var simplifyResult = (IDictionary<string, XClassificationTreeCache> stringDictionary) =>
                {
                    var dictionary = new Dictionary<ArrayList, XClassificationTreeCache>();
                    foreach (var (key, value) in stringDictionary)
                    {
                        var list = XClassificationTreeCache.GetKey(key);
                        CacheHelper.AddLangCd2Keys(list, _sessionI18NProvider);
                        dictionary[list] = value;
                    }

                    return dictionary;
                };

                return simplifyResult(XClassificationTreeCache.GetInstance(keysToIds(keys), _database.InnDatabase, _sessionI18NProvider.GetSessionI18nContext()));
            }))
            {
                result[XClassificationTreeCache.GetTreeIdFromKey(list)] = value.Value;
            }

            return result;
        }

        /// <summary>
        /// Same flow again for xClasses; only this builder receives the Innovator variables cache.
        /// </summary>
        public IDictionary<string, XClassInfo> GetXClasses(IEnumerable<string> classIds)
        {
            if (classIds is null)
            {
                return new Dictionary<string, XClassInfo>();
            }

            var keys = classIds.Select(XClassCache.GetKey);
            IDictionary<string, XClassInfo> result = new Dictionary<string, XClassInfo>();
            foreach (var (list, value) in _cache.CacheDriver<XClassCache>(keys, keys =>
            {
                var keysToIds = (IEnumerable<ArrayList> keys) => keys.Select(XClassCache.GetClassIdFromKey).ToList();
                var simplifyResult = (IDictionary<string, XClassCache> stringDictionary) =>
                {
                    var dictionary = new Dictionary<ArrayList, XClassCache>();
                    foreach (var (key, value) in stringDictionary)
                    {
                        var list = XClassCache.GetKey(key);
                        CacheHelper.AddLangCd2Keys(list, _sessionI18NProvider);
                        dictionary[list] = value;
                    }

                    return dictionary;
                };

                return simplifyResult(XClassCache.GetInstance(keysToIds(keys), _database.InnDatabase, _cacheInnovatorVariables, _sessionI18NProvider.GetSessionI18nContext()));
            }))
            {
                result[XClassCache.GetClassIdFromKey(list)] = value.Value;
            }

            return result;
        }

        /// <summary>
        /// Single-key lookup where the loader builds the list for sourceId from the database with
        /// the i18n helper, and CacheDriver returns the entry for that key.
        /// </summary>
        public ExplicitAllowedXPropertiesList GetExplicitAllowedXPropertiesList(string sourceId)
        {
            return _cache.CacheDriver(
                (ExplicitAllowedXPropertiesList.GetKey(sourceId)),
                list => ExplicitAllowedXPropertiesList.GetInstance(sourceId, _database.InnDatabase, _i18NHelper));
        }

        /// <summary>
        /// Runs a one-id batch lookup and throws ArgumentException naming the id when the result
        /// has no entry for it.
        /// </summary>
        public XClassificationTreeInfo GetXClassificationTreeInfo(string id)
        {
            var message = $"No xClassificationTrees found with id={id}";
            if (!GetXClassificationTrees(new[] { id }).TryGetValue(id, out var instance))
            {
                throw new ArgumentException(message);
            }

            return instance;
        }

        /// <summary>
        /// Same as GetXClassificationTreeInfo, for xClasses.
        /// </summary>
        public XClassInfo GetXClassInfo(string classId)
        {
            var message = $"No xClasses found with id={classId}";
            if (!GetXClasses(new[] { classId }).TryGetValue(classId, out var instance))
            {
                throw new ArgumentException(message);
            }

            return instance;
        }

        /// <summary>
        /// Reads every id from the xClassificationTree table, then loads them all through the
        /// cached batch lookup. With no rows it returns an empty list and never calls the batch
        /// lookup.
        /// </summary>
        public ICollection<XClassificationTreeInfo> GetXClassificationTrees()
        {
            var ids = new List<string>();
            var sql = $@"
SELECT    id
FROM      {_database.InnDatabase.QuoteName("xClassificationTree")}";
            // The data set is read cursor-style: each row's id is taken before MoveNext, until Eof
            // is reached.
            using (var ds = _database.InnDatabase.ExecuteSelectCommand(sql))
            {
                while (!ds.Eof)
                {
                    ids.Add((string)ds["id"]);
                    ds.MoveNext();
                }
            }

            if (ids.Count > 0)
            {
                return GetXClassificationTrees(ids).Values;
            }

            return new List<XClassificationTreeInfo>();
        }

        /// <summary>
        /// Explicit implementation, reachable only through ICacheXProperties; this instance is
        /// handed to the list builder as one of its inputs.
        /// </summary>
        XItemTypeAllowedPropertyList ICacheXProperties.GetPolymorphicXProperties(string itemTypeId)
        {
            return _cache.CacheDriver(
                (XItemTypeAllowedPropertyList.GetKey(itemTypeId)),
                list => XItemTypeAllowedPropertyList.GetInstance(itemTypeId, _database.InnDatabase, this));
        }

        /// <summary>
        /// Explicit implementation keyed by ItemType id, and the builder here needs only the
        /// database.
        /// </summary>
        XClassificationTreeItemTypeRelationshipsList ICacheXProperties.GetXClassificationTreeItemTypeRelationships(string itemTypeId)
        {
            return _cache.CacheDriver(
                (XClassificationTreeItemTypeRelationshipsList.GetKey(itemTypeId)),
                list => XClassificationTreeItemTypeRelationshipsList.GetInstance(itemTypeId, _database.InnDatabase));
        }
    }
}
