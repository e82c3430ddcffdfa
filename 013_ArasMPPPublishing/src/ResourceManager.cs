/*
 * Fetches image resources into a Resource folder under a base directory and returns their paths
 * relative to that directory. Vault links are downloaded by file id, and links starting with ../
 * are tried against each configured base URL in order; any other link is rejected. Results are
 * cached by the exact URL string, so a repeated link reuses the first local file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Aras.MPP.Publishing
{
    internal class ResourceManager
    {
        private const string ResourceFolderName = "Resource";
        private const string VaultLinkPrefix = "vault:///?fileId=";
        private const string RelativeLinkPrefix = "../";

        private readonly IVaultManager _vaultManager;
        private readonly List<string> _relativePathBaseUrls;
        /// <summary>
        /// Maps each original URL string to its local path; lookups are case-sensitive, so
        /// differently cased links download separately.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        private readonly string _resourceDirectory;
        private readonly string _baseDirectory;

        public ResourceManager(string baseDirectory, List<string> relativePathBaseUrls, IVaultManager vaultManager)
        {
            _baseDirectory = baseDirectory;
            _vaultManager = vaultManager;
            _relativePathBaseUrls = relativePathBaseUrls;

            _resourceDirectory = Path.Combine(_baseDirectory, ResourceFolderName);
            Directory.CreateDirectory(_resourceDirectory);
        }

        public string GetRelativePath(string url)
        {
            var localUrl = GetLocalUrl(url);
            // The local path must begin with the base directory, compared ignoring case, or the
            // call throws.
            if (localUrl.IndexOf(_baseDirectory, StringComparison.OrdinalIgnoreCase) != 0)
                throw new ArgumentException("Local path is not placed at baseDirectory");
            // Drops the base directory and one separator; "C:\t\Content\Resource\a.png" with base
            // "C:\t\Content" gives "Resource\a.png".
            return localUrl.Substring(_baseDirectory.Length + 1);
        }

        public string GetLocalUrl(string url)
        {
            if (_cache.ContainsKey(url))
            {
                // Only successes are cached; a failed download throws before this point and is
                // retried on the next call.
                return _cache[url];
            }

            var localUrl = DownloadFile(url);
            _cache[url] = localUrl;
            return localUrl;
        }

        private string DownloadFile(string url)
        {
            if (url.StartsWith(VaultLinkPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix is used as the file id, and only the first
                // downloaded file is used.
                foreach (var entry in _vaultManager.DownloadFiles(new List<string> { url.Substring(VaultLinkPrefix.Length) }).Values)
                {
                    var targetPath = Path.Combine(_resourceDirectory, entry.Name);
                    if (File.Exists(targetPath))
                        targetPath = Path.Combine(_resourceDirectory, GenerateFileName() + Path.GetExtension(entry.Name));
                    entry.MoveTo(targetPath);
                    return targetPath;
                }
                // Reached when the download returns no file.
                throw new ArgumentException("Vault file with url: " + url + " not found");
            }

            if (url.StartsWith(RelativeLinkPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Base URLs are tried in configuration order; a WebException on one moves on to
                // the next, and any other exception propagates.
                foreach (var baseUrl in _relativePathBaseUrls)
                {
                    var absoluteUrl = baseUrl + "/" + url;
                    var targetPath = Path.Combine(_resourceDirectory, GenerateFileName() + Path.GetExtension(url));

                    try
                    {
                        using (var webClient = new WebClient())
                        {
                            webClient.DownloadFile(absoluteUrl, targetPath);
                            return targetPath;
                        }
                    }
                    catch (WebException)
                    {
                    }
                }

                // Also thrown when no base URLs are configured.
                throw new ArgumentException("File with relative url " + url + " not found");
            }

            throw new NotSupportedException("Absolute urls not supported");
        }

        private static string GenerateFileName()
        {
            // The "N" format gives 32 hex digits without hyphens, which is safe in any file name.
            return Guid.NewGuid().ToString("N");
        }
    }
}
