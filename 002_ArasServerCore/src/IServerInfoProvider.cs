/*
 * Supplies a ServerInfo object to its callers on request.
 */
namespace Aras.Server.Core
{
    internal interface IServerInfoProvider
    {
        ServerInfo GetServerInfo();
    }
}
