/*
 * Loads XML templates from server-mapped file paths and caches each parsed document in the
 * process-wide MemoryCache, keyed by the mapped file name. GetTemplate parses the file on a cache
 * miss and registers a file change monitor, so an edited file drops out of the cache. LoadTemplate
 * imports a template's root element into a caller's document and replaces any existing root.
 */
using System;
using System.IO;
using System.Runtime.Caching;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal class TemplateLoader : ITemplateLoader
    {
        private readonly IServerEnvironment _serverEnvironment;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;


        public TemplateLoader(IServerEnvironment serverEnvironment, ILogger<TemplateLoader> logger)
        {
            _serverEnvironment = serverEnvironment;
            _logger = logger;
        }

        public void LoadTemplate(XmlDocument outDom, string template)
        {
            if (outDom == null)
            {
                throw new ArgumentNullException(nameof(outDom));
            }

            XmlDocument protodom = GetTemplate(template);
            // A deep ImportNode clones the cached tree into outDom, so the cached document itself
            // is never attached to the caller's document.
            XmlNode newNode = outDom.ImportNode(protodom.DocumentElement, true);
            if (outDom.DocumentElement == null)
            {
                outDom.AppendChild(newNode);
            }
            else
            {
                outDom.ReplaceChild(newNode, outDom.DocumentElement);
            }
        }

        public XmlDocument GetTemplate(string template)
        {
            string filename = _serverEnvironment.ServerMapPath(template);
            ObjectCache cache = MemoryCache.Default;
            // A cache hit returns the shared cached instance, so any change made to it is seen by
            // later callers.
            XmlDocument protodom = (XmlDocument)cache[filename];
            if (protodom != null)
            {
                return protodom;
            }

            protodom = BaseXml.CreateNewXMLDocument();

            // A missing file returns null and nothing is cached, so the path is checked again on
            // the next call.
            if (!File.Exists(filename))
                return null;

            // DTD processing is prohibited, so a file containing a DOCTYPE throws on load instead
            // of being parsed.
            using (XmlTextReader reader = new XmlTextReader(filename) { DtdProcessing = DtdProcessing.Prohibit })
            {
                protodom.Load(reader);
            }

            CacheItemPolicy cachePolicy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTime.Now.AddSeconds(86400000),
                ChangeMonitors = { new HostFileChangeMonitor(new[] { filename }) },
                SlidingExpiration = System.TimeSpan.Zero
            };

            cache.Add(filename, protodom, cachePolicy);
            _logger.LogDebug("filename: {FileName}, protodom: {@Protodom}", filename, protodom);
            return protodom;
        }
    }
}
