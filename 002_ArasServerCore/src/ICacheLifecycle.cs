namespace Aras.Server.Core
{
    internal interface ICacheLifecycle
    {
        LifeCycleStateInfo GetLCSInfo(string id);
        LifeCycleMapInfo GetLcMap(string id);
        LCMapsList GetLcMaps(string sourceId);
        LCStatesList GetLcStates(string sourceId);
        LCTransitionsList GetLcTransitions(string sourceId);
    }
}
