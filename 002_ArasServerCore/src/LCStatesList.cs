/*
 * Caches every life cycle state whose SOURCE_ID matches one map id. The constructor runs one query
 * for the state ids and then calls LifeCycleStateInfo.GetInstance for each id. Each of those calls
 * is a further query, so N states cost N+1 queries. GetGuidsItemDependsOn reports the state ids,
 * and GetItemTypeDependencies ties the entry to the Life Cycle State item type.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Data.SqlClient;
    using System.Security.Principal;
    using System;

    [Serializable]
    internal class LCStatesList : Aras.IOME.ICacheable
    {
        internal int Count
        {
            get
            {
                return _list.Count;
            }
        }

        /// <summary>
        /// Entries can be null, so callers indexing into the list must allow for it.
        /// </summary>
        public LifeCycleStateInfo this[int index]
        {
            get
            {
                return _list[index];
            }
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Life Cycle State" });
        }

        /// <summary>
        /// Keyed by map id, for example ["GetLCStatesFromCache", mapId], so each map has its own
        /// entry.
        /// </summary>
        internal static ArrayList GetKey(string sourceId)
        {
            return new ArrayList(3) { "GetLCStatesFromCache", sourceId };
        }

        internal static LCStatesList GetInstance(string sourceId, IInnovatorDatabase connection)
        {
            return new LCStatesList(sourceId, connection);
        }

        private readonly List<LifeCycleStateInfo> _list = new List<LifeCycleStateInfo>();
        internal LCStatesList(string sourceId, IInnovatorDatabase connection)
        {
            string innSel = @"
                SELECT [ID]
                FROM [LIFE_CYCLE_STATE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                WHERE [SOURCE_ID] = @source_id";
            InnovatorDBCommandParameterCollection innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@source_id", InnovatorDataType.item_, sourceId);
            var lcsDataSet = connection.ExecuteSelectCommand(innSel, innSelParams);
            while (!lcsDataSet.Eof)
            {
                // GetInstance returns null when its query finds no row, and that null is still
                // added to the list.
                _list.Add(LifeCycleStateInfo.GetInstance(lcsDataSet.GetValue<string>("id"), connection));
                lcsDataSet.MoveNext();
            }
        }
        public string[] GetGuidsItemDependsOn()
        {
            // Null entries in the list are skipped when the ids are collected.
            var guids = new List<string>(this._list.Count);
            for (var i = 0; i < this._list.Count; i++)
            {
                if (this._list[i] != null)
                {
                    guids.Add(this._list[i].Id);
                }
            }

            return guids.ToArray();
        }
    }
}
