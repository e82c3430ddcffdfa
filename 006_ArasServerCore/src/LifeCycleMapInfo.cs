/*
 * Cacheable record of a life cycle map. The constructor stores only StartStateID, and StartState
 * stays null until it is set through its internal setter.
 */
using System.Collections;

namespace Aras.Server.Core
{
    [System.Serializable]
    public class LifeCycleMapInfo : Aras.IOME.ICacheable
    {
        internal LifeCycleMapInfo(string id, string name, string startStateId)
        {
            Id = id;
            Name = name;
            StartStateID = startStateId;
        }

        public string Id { get; }
        public string Name { get; }
        public LifeCycleStateInfo StartState { get; internal set; }
        internal string StartStateID { get; }
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Life Cycle Map" });
        }
        internal static ArrayList GetKey(string id)
        {
            // The key is a two-item list: a fixed tag, then the id.
            return new ArrayList(3) { "GetLCMapFromCache", id };
        }
        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { Id };
        }
    }
}
