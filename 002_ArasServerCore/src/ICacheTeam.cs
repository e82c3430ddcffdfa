namespace Aras.Server.Core
{
    /// <summary>
    /// Cached team identities.
    /// </summary>
    internal interface ICacheTeam
    {
        TeamIdentitiesList GetTeamIdentities(string sourceId);
    }
}
