/*
 * Expands the five $[http_..._server] placeholders in a URL pattern, matching them
 * case-insensitively. The values come from the current request's scheme, host, port and path base.
 * A provider function can override any value by returning a non-null string for the matching
 * upper-case key.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Aras.Server.Core
{
    internal sealed class UrlTransformer
    {
        private readonly HttpRequest _request;
        private readonly Func<string, string> _patternValueProvider;

        public UrlTransformer(HttpRequest request, Func<string, string> patternValueProvider)
        {
            _request = request;
            _patternValueProvider = patternValueProvider;
        }

        public string Transform(string urlPattern)
        {
            if (urlPattern == null)
                throw new ArgumentNullException(nameof(urlPattern));

            string httpPrefix = FormattableString.Invariant($"{_request.Scheme}://");
            string httpHost = _request.Host.Host;
            // The port part includes its colon, as in ":8080", and is empty when the Host header
            // carries no port.
            string httpPort = _request.Host.Port.HasValue ? FormattableString.Invariant($":{_request.Host.Port}") : string.Empty;
            string httpPath = string.Empty;
            string httpFolder = string.Empty;

            if (_request.PathBase.HasValue)
            {
                var pathBase = _request.PathBase.Value;
                // The path base is split at its last slash. For example, "/InnovatorServer/Server"
                // gives path "/InnovatorServer" and folder "/Server", and "/App" gives an empty
                // path and folder "/App".
                var i = pathBase.LastIndexOf('/');
                httpPath = pathBase.Substring(0, i);
                httpFolder = pathBase[i..];
            }

            // A null answer keeps the request-derived value, while an empty string replaces it and
            // removes that part from the URL.
            if (_patternValueProvider != null)
            {
                httpPrefix = _patternValueProvider("HTTP_PREFIX_SERVER") ?? httpPrefix;
                httpHost = _patternValueProvider("HTTP_HOST_SERVER") ?? httpHost;
                httpPort = _patternValueProvider("HTTP_PORT_SERVER") ?? httpPort;
                httpPath = _patternValueProvider("HTTP_PATH_SERVER") ?? httpPath;
                httpFolder = _patternValueProvider("HTTP_FOLDER_SERVER") ?? httpFolder;
            }

            return urlPattern
                .Replace("$[http_prefix_server]", httpPrefix, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_host_server]", httpHost, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_port_server]", httpPort, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_path_server]", httpPath, StringComparison.OrdinalIgnoreCase)
                .Replace("$[http_folder_server]", httpFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
