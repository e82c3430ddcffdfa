/*
 * Public server-environment facade that forwards to the internal service. It resolves the temp
 * folder, maps paths through the hosting layer, and transforms URLs through three overloads that
 * all reach the inner TransformUrl.
 */
using System;
using System.Collections.Specialized;
using Aras.Server.Core.Abstractions;

namespace Aras.Server.Core
{
    public class ServerEnvironment : IServerEnvironment
    {
        private readonly Aras.Server.Core.Abstractions.Internal.IServerEnvironment _serverEnvironment;

        internal ServerEnvironment(Aras.Server.Core.Abstractions.Internal.IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        /// <inheritdoc />
        public string GetTempFolderPath()
        {
            return _serverEnvironment.GetTempFolderPath();
        }

        /// <inheritdoc />
        [Obsolete("Obsolete since 14.0. Please use ServerEnvironment.TransformUrl(string)", false)]
        public string TransformUrl(
            string inputUrl,
            NameValueCollection table,
            bool forServer)
        {
            // Only inputUrl and table are passed on; no overload forwards forServer.
            return _serverEnvironment.TransformUrl(inputUrl, table);
        }

        /// <inheritdoc />
        public string TransformUrl(string inputUrl, bool forServer)
        {
            return _serverEnvironment.TransformUrl(inputUrl);
        }

        /// <inheritdoc />
        public string TransformUrl(string inputUrl)
        {
            return _serverEnvironment.TransformUrl(inputUrl);
        }

        /// <inheritdoc />
        public string MapPath(string path)
        {
            // MapPath is answered by the inner HostingMapPath.
            return _serverEnvironment.HostingMapPath(path);
        }
    }
}
