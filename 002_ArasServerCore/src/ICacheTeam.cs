namespace Aras.Server.Core
{
    internal interface ICacheTeam
    {
        TeamIdentitiesList GetTeamIdentities(string sourceId);
    }
}
