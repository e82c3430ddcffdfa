/*
 * Host-level services: server configuration, a loopback Uri, mapping file names and relative paths
 * to physical paths, machine name, server name, locale, temp folder, and URL transformation with
 * or without a name-value table.
 */
using System;
using System.Collections.Specialized;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IServerEnvironment
    {
        IInnovatorServerConfig ServerConfig { get; }
        Uri LoopbackUrl { get; }

        string ServerMapFileName(string fileName);
        string ServerMapPath(string str);
        string HostingMapPath(string relPath);
        string ServerMashineName();
        string GetServerLocale();
        string GetServerName();
        string GetTempFolderPath();
        string TransformUrl(string inputUrl, NameValueCollection table);
        string TransformUrl(string inputUrl);
    }
}
