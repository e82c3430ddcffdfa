/*
 * Turns a ServerInfo object into its string form.
 */
namespace Aras.Server.Core
{
    internal interface IServerInfoSerializer
    {
        string Serialize(ServerInfo serverInfo);
    }
}
