/*
 * Expands `$[...]` placeholders in a URL pattern into server-side and client-side URL parts taken
 * from request variables in a NameValueCollection. TransformUrlPatternToUrl derives prefix, host,
 * port suffix, path and folder for the server from SERVER_PORT, SERVER_PORT_SECURE, SERVER_NAME
 * and SCRIPT_NAME, and for the client from HTTP_HOST, HTTPS and URL. An optional provider may then
 * override any of the ten values. Finally each value replaces its placeholder, matched ignoring
 * case.
 */
using System;
using System.Collections.Specialized;

namespace Aras.Server.Core
{
    internal static class CoreCommonUtilities
    {
        internal static string TransformUrlPatternToUrl(
            string urlPattern,
            NameValueCollection patternValueCollection,
            Func<string, string> patternValueProvider)
        {
            if (urlPattern == null)
            {
                throw new ArgumentNullException(nameof(urlPattern));
            }

            if (patternValueCollection == null)
            {
                throw new ArgumentNullException(nameof(patternValueCollection));
            }

            // A pattern with no '$' cannot hold a placeholder, so it is returned before the
            // collection is read at all. Past this point the collection must contain SCRIPT_NAME,
            // HTTP_HOST and URL, because the helpers call string methods on those values.
            if (urlPattern.IndexOf("$", StringComparison.Ordinal) < 0)
            {
                return urlPattern;
            }

            // All four calculations run even when the pattern uses only some of the placeholders.
            var (prefixServer, hostServer, portServer) = CalculatePrefixAndPortForServer(patternValueCollection);
            var (pathServer, folderServer) = CalculatePathAndFolderForServer(patternValueCollection);
            var (prefixClient, hostClient, portClient) = CalculatePrefixHostPortForClient(patternValueCollection);
            var (pathClient, folderClient) = CalculatePathAndFolderForClient(patternValueCollection);

            // For each key, a provider result of null keeps the computed value. Any other result,
            // including an empty string, replaces it.
            if (patternValueProvider != null)
            {
                prefixServer = patternValueProvider("HTTP_PREFIX_SERVER") ?? prefixServer;
                hostServer = patternValueProvider("HTTP_HOST_SERVER") ?? hostServer;
                portServer = patternValueProvider("HTTP_PORT_SERVER") ?? portServer;
                pathServer = patternValueProvider("HTTP_PATH_SERVER") ?? pathServer;
                folderServer = patternValueProvider("HTTP_FOLDER_SERVER") ?? folderServer;
                prefixClient = patternValueProvider("HTTP_PREFIX_CLIENT") ?? prefixClient;
                hostClient = patternValueProvider("HTTP_HOST_CLIENT") ?? hostClient;
                portClient = patternValueProvider("HTTP_PORT_CLIENT") ?? portClient;
                pathClient = patternValueProvider("HTTP_PATH_CLIENT") ?? pathClient;
                folderClient = patternValueProvider("HTTP_FOLDER_CLIENT") ?? folderClient;
            }

            return urlPattern
                .Replace("$[http_prefix_server]", prefixServer, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_host_server]", hostServer, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_port_server]", portServer, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_path_server]", pathServer, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_folder_server]", folderServer, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_prefix_client]", prefixClient, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_host_client]", hostClient, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_port_client]", portClient, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_path_client]", pathClient, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_folder_client]", folderClient, StringComparison.OrdinalIgnoreCase);
        }

        private static (string Prefix, string Host, string Port) CalculatePrefixAndPortForServer(
            NameValueCollection patternValueCollection)
        {
            string prefix, portPostfix;
            var portString = patternValueCollection["SERVER_PORT"];
            if (string.Equals(patternValueCollection["SERVER_PORT_SECURE"], "0", StringComparison.OrdinalIgnoreCase))
            {
                prefix = "http://";
                portPostfix = !string.Equals(portString, "80", StringComparison.OrdinalIgnoreCase)
                    ? ":" + portString
                    : string.Empty;
            }
            else
            {
                prefix = "https://";
                portPostfix = !string.Equals(portString, "443", StringComparison.Ordinal)
                    ? ":" + portString
                    : string.Empty;
            }
            var host = patternValueCollection["SERVER_NAME"];

            return (prefix, host, portPostfix);
        }

        /// <summary>
        /// Drops the file name, then splits the remaining directory at its last '/'. Example:
        /// "/app/server/x.aspx" gives path "/app" and folder "/server". "/server/x.aspx" gives path
        /// "" and folder "server", with no slash. "/x.aspx" gives two empty strings.
        /// </summary>
        private static (string Path, string Folder) CalculatePathAndFolderForServer(
            NameValueCollection patternValueCollection)
        {
            string path, folder;
            var scriptName = patternValueCollection["SCRIPT_NAME"];
            var ppos = scriptName.LastIndexOf("/", StringComparison.Ordinal);
            if (ppos > 0)
            {
                var urlWithoutFileName = scriptName.Substring(0, ppos);
                ppos = urlWithoutFileName.LastIndexOf("/", StringComparison.Ordinal);
                if (ppos > 0)
                {
                    path = urlWithoutFileName.Substring(0, ppos);
                    folder = urlWithoutFileName.Substring(ppos);
                }
                else
                {
                    path = string.Empty;
                    folder = urlWithoutFileName.Substring(1);
                }
            }
            else
            {
                path = string.Empty;
                folder = string.Empty;
            }

            return (path, folder);
        }

        private static (string Prefix, string Host, string Port) CalculatePrefixHostPortForClient(
            NameValueCollection patternValueCollection)
        {
            string prefix, host, port;
            var hostValue = patternValueCollection["HTTP_HOST"];
            var httpsFlag = patternValueCollection["HTTPS"];
            var ppos = hostValue.IndexOf(":", StringComparison.Ordinal);
            if (ppos < 0)
            {
                host = hostValue;
                port = string.Empty;
            }
            else
            {
                host = hostValue.Substring(0, ppos);
                port = hostValue.Substring(ppos + 1);
            }

            if (string.Equals(httpsFlag, "off", StringComparison.OrdinalIgnoreCase))
            {
                prefix = "http://";
                if (string.Equals(port, "80", StringComparison.OrdinalIgnoreCase))
                {
                    port = string.Empty;
                }
                else
                {
                    port = ":" + port;
                }
            }
            else
            {
                prefix = "https://";
                if (string.Equals(port, "443", StringComparison.OrdinalIgnoreCase))
                {
                    port = string.Empty;
                }
                else
                {
                    port = ":" + port;
                }
            }
            return (prefix, host, port);
        }

        /// <summary>
        /// Same split as the server version, except for a single directory level. There the path is
        /// "/" instead of empty. Example: URL "/server/x.aspx" gives path "/" and folder "server",
        /// and "/app/server/x.aspx" gives "/app" and "/server".
        /// </summary>
        private static (string Path, string Folder) CalculatePathAndFolderForClient(
            NameValueCollection patternValueCollection)
        {
            string path;
            string folder;
            var url = patternValueCollection["URL"];
            var ppos = url.LastIndexOf("/", StringComparison.Ordinal);
            if (ppos > 0)
            {
                var urlWithoutFileName = url.Substring(0, ppos);
                ppos = urlWithoutFileName.LastIndexOf("/", StringComparison.Ordinal);
                if (ppos > 0)
                {
                    path = urlWithoutFileName.Substring(0, ppos);
                    folder = urlWithoutFileName.Substring(ppos);
                }
                else
                {
                    path = @"/";
                    folder = urlWithoutFileName.Substring(1);
                }
            }
            else
            {
                path = string.Empty;
                folder = string.Empty;
            }

            return (path, folder);
        }

        /// <summary>
        /// Each match is removed and the replacement inserted at the same index. The next search
        /// starts just after the inserted text, so a replacement that itself contains the pattern
        /// is not expanded again.
        /// </summary>
        private static string Replace(this string value, string pattern, string replacement, StringComparison stringComparison)
        {
            var result = value;
            int patternIndex = value.IndexOf(pattern, stringComparison);
            while (patternIndex >= 0)
            {
                result = result.Remove(patternIndex, pattern.Length).Insert(patternIndex, replacement);
                patternIndex = result.IndexOf(pattern, patternIndex + replacement.Length, stringComparison);
            }

            return result;
        }
    }
}
