/*
 * Caches the life cycle maps attached to one item type, identified by sourceId. The constructor
 * reads related ids from ITEMTYPE_LIFE_CYCLE for that source. For each id it builds a map through
 * LifeCycleMapInfo.GetInstance, which queries the map row and asks the lifecycle cache for its
 * start state. The ids of those maps are the entry's item dependencies.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Data.SqlClient;
    using System.Security.Principal;
    using System;
    using Aras.Server.Core.Abstractions.Internal;

    [Serializable]
    internal class LCMapsList : Aras.IOME.ICacheable
    {
        internal int Count
        {
            get
            {
                return _list.Count;
            }
        }

        public LifeCycleMapInfo this[int index]
        {
            get
            {
                return _list[index];
            }
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "ItemType Life Cycle" });
        }

        /// <summary>
        /// The key pairs a fixed operation name with sourceId, for example
        /// ["GetLifeCycleMapsFromCache", typeId], so each item type gets its own entry.
        /// </summary>
        internal static ArrayList GetKey(string sourceId)
        {
            return new ArrayList(3)
            {
              "GetLifeCycleMapsFromCache",
              sourceId
            };
        }

        internal static LCMapsList GetInstance(string sourceId, ICacheLifecycle cacheLifecycle, IInnovatorDatabase connection)
        {
            return new LCMapsList(sourceId, cacheLifecycle, connection);
        }

        private readonly List<LifeCycleMapInfo> _list = new List<LifeCycleMapInfo>(10);
        internal LCMapsList(string sourceId, ICacheLifecycle cacheLifecycle, IInnovatorDatabase connection)
        {
            string innSel = @"
                SELECT [RELATED_ID]
                FROM [ITEMTYPE_LIFE_CYCLE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                WHERE [SOURCE_ID] = @source_id";
            InnovatorDBCommandParameterCollection innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@source_id", InnovatorDataType.item_, sourceId);
            var mapsDataSet = connection.ExecuteSelectCommand(innSel, innSelParams);
            while (!mapsDataSet.Eof)
            {
                // Each map is built directly rather than fetched through cacheLifecycle.GetLcMap,
                // so this list holds its own map objects.
                _list.Add(LifeCycleMapInfo.GetInstance(mapsDataSet.GetValue<string>("related_id"), cacheLifecycle, connection));
                mapsDataSet.MoveNext();
            }
        }
        public string[] GetGuidsItemDependsOn()
        {
            // Returns one map id per entry in list order; a source with no maps yields an empty
            // array.
            var guids = new string[this._list.Count];
            for (var i = 0; i < this._list.Count; i++)
            {
                guids[i] = this._list[i].Id;
            }

            return guids;
        }
    }
}
