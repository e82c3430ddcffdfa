/*
 * Describes one life cycle map: its id, name and start state. GetInstance queries LIFE_CYCLE_MAP
 * by id and copies the row through the private constructor. It then resolves StartStateID through
 * the lifecycle cache, so StartState comes from that cache. The cache entry depends only on the
 * map's own id.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Data;
    using Microsoft.Data.SqlClient;
    using System.Security.Principal;
    using System;
    using Aras.Server.Core.Abstractions.Internal;

    [Serializable]
    public class LifeCycleMapInfo : Aras.IOME.ICacheable
    {
        private LifeCycleMapInfo(IInnovatorDataSet rs)
        {
            Id = rs.GetValue<string>("id");
            Name = rs.GetValue<string>("name");
            StartStateID = rs.GetValue<string>("start_state");
        }

        public string Id { get; }
        public string Name { get; }
        /// <summary>
        /// Assigned only by GetInstance after construction; null when the start state id is null or
        /// empty, since GetLCSInfo returns null for those.
        /// </summary>
        public LifeCycleStateInfo StartState { get; private set; }
        internal string StartStateID { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Life Cycle Map" });
        }

        internal static ArrayList GetKey(string id)
        {
            return new ArrayList(3) { "GetLCMapFromCache", id };
        }

        internal static LifeCycleMapInfo GetInstance(string id, ICacheLifecycle cacheLifecycle, IInnovatorDatabase connection)
        {
            string innSel = @"
                SELECT [id], [name], [start_state]
                FROM [LIFE_CYCLE_MAP] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                WHERE [id] = @id ";
            var innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@id", InnovatorDataType.item_, id);
            var mapDataSet = connection.ExecuteSelectCommand(innSel, innSelParams);
            var info = new LifeCycleMapInfo(mapDataSet);
            // This must follow construction because StartStateID is only known once the row has
            // been read.
            info.StartState = cacheLifecycle.GetLCSInfo(info.StartStateID);
            return info;
        }

        /// <summary>
        /// Looks the states up through the lifecycle cache by this map's Id instead of querying
        /// directly.
        /// </summary>
        internal LCStatesList GetStates(ICacheLifecycle cacheLifecycle)
        {
            return cacheLifecycle.GetLcStates(Id);
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new[] { Id };
        }
    }
}
