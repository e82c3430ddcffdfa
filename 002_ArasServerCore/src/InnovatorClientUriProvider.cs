using System;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// The address of the client that links in notifications point to: the Client folder beside
    /// the Server folder of the server's own address (the loopback URL setting, else the current
    /// request), e.g. http://host/InnovatorServer/Server/InnovatorServer.aspx gives
    /// http://host/InnovatorServer/Client/. An address without a Server folder gives /Client/ on its
    /// host.
    /// </summary>
    internal class InnovatorClientUriProvider : IInnovatorClientUriProvider
    {
        private const string ServerFolder = "/Server/";
        private readonly IServerEnvironment _serverEnvironment;

        public InnovatorClientUriProvider(IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        public Uri GetInnovatorClientUri()
        {
            Uri serverUri = _serverEnvironment.LoopbackUrl;
            string path = serverUri.AbsolutePath;
            int serverFolderIndex = path.IndexOf(ServerFolder, StringComparison.OrdinalIgnoreCase);
            string applicationPath = serverFolderIndex < 0 ? string.Empty : path.Substring(0, serverFolderIndex);
            return new Uri(serverUri, applicationPath + "/Client/");
        }
    }
}
