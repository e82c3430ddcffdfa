using System.Collections.Specialized;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// Temp paths, URL transforms and path mapping of the server (CallContext.ServerEnvironment).
    /// </summary>
    public interface IServerEnvironment
    {
        /// <summary>
        /// Returns the path of the temp folder of the server.
        /// </summary>
        string GetTempFolderPath();

        /// <summary>
        /// Replaces the variables of the URL with their values.
        /// </summary>
        [System.Obsolete("Obsolete since 14.0. Please use ServerEnvironment.TransformUrl(string)", false)]
        string TransformUrl(string inputUrl, NameValueCollection table, bool forServer);

        /// <summary>
        /// Replaces the variables of the URL with their values.
        /// </summary>
        string TransformUrl(string inputUrl, bool forServer);

        /// <summary>
        /// Replaces the variables of the URL with their values.
        /// </summary>
        string TransformUrl(string inputUrl);

        /// <summary>
        /// Maps a virtual path to a physical path of the host.
        /// </summary>
        string MapPath(string path);
    }
}
