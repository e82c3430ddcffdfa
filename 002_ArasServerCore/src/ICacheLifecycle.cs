namespace Aras.Server.Core
{
    /// <summary>
    /// Cached lifecycle maps, states and transitions.
    /// </summary>
    internal interface ICacheLifecycle
    {
        LifeCycleStateInfo GetLCSInfo(string id);
        LifeCycleMapInfo GetLcMap(string id);
        LCMapsList GetLcMaps(string sourceId);
        LCStatesList GetLcStates(string sourceId);
        LCTransitionsList GetLcTransitions(string sourceId);
    }
}
