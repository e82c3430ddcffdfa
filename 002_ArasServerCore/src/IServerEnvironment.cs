/*
 * Declares host environment access: server config, a loopback Uri, mapping of file names and
 * paths, machine and server names, the server locale, the temp folder, and URL transformation with
 * or without a NameValueCollection.
 */
using System;
using System.Collections.Specialized;

namespace Aras.Server.Core
{
    internal interface IServerEnvironment
    {
        IInnovatorServerConfig ServerConfig { get; }
        Uri LoopbackUrl { get; }
        string ServerMapFileName(string fileName);
        string ServerMapPath(string str);
        string HostingMapPath(string relPath);
        string ServerMashineName();
        string GetServerLocale(bool isCaching);
        string GetServerName();
        string GetTempFolderPath();
        string TransformUrl(string inputUrl, NameValueCollection table);
        string TransformUrl(string inputUrl);
    }
}
