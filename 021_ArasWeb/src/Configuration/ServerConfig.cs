using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Xml;

namespace Aras.Web.Configuration
{
    /// <summary>
    /// Base of a configuration read from XML files in the server's folder (the folder of the
    /// program). GetServerConfig builds an instance once, parses it and keeps it in the process
    /// memory cache under a key until one of its files changes.
    /// </summary>
    public abstract class ServerConfig
    {
        public delegate ServerConfig CreateNewInstanceRT(params object[] parameters);

        /// <summary>
        /// The names are kept in the given order, resolved against the server's folder; a file
        /// need not exist yet.
        /// </summary>
        protected ServerConfig(params string[] configFileNames)
        {
            ConfigFilePathList = new Collection<string>(configFileNames.Select(GetAbsoluteConfigFilePath).ToList());
            CreationTime = DateTime.Now;
        }

        protected Collection<string> ConfigFilePathList { get; }

        protected DateTime CreationTime { get; }

        protected static ServerConfig GetServerConfig(string cacheKey, CreateNewInstanceRT createNewInstance, params object[] parameters)
        {
            var cache = MemoryCache.Default;
            if (cache.Get(cacheKey) is ServerConfig cached)
            {
                return cached;
            }

            ServerConfig config = createNewInstance(parameters);
            config.ParseXmlConfig();
            // When two requests build at once, the first one stored wins and both use it.
            return cache.AddOrGetExisting(cacheKey, config, config.GetCacheDependency()) as ServerConfig ?? config;
        }

        protected static string GetAbsoluteConfigFilePath(string fileName)
        {
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, fileName));
        }

        protected string GetCreationTime()
        {
            return CreationTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the first of the files that exists. When none does, the server has no
        /// configuration: ServerConfigException, which callers that can do without one catch.
        /// </summary>
        protected virtual void ParseXmlConfig()
        {
            string path = ConfigFilePathList.FirstOrDefault(File.Exists)
                ?? throw new Aras.Server.Core.ServerConfigException("No configuration file found: " + string.Join(", ", ConfigFilePathList));

            var xmlConfig = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                xmlConfig.Load(reader);
            }

            ParseXmlConfig(xmlConfig);
        }

        protected abstract void ParseXmlConfig(XmlDocument xmlConfig);

        /// <summary>
        /// The cached instance is dropped when any of its existing files changes.
        /// </summary>
        protected virtual CacheItemPolicy GetCacheDependency()
        {
            var policy = new CacheItemPolicy();
            var existing = ConfigFilePathList.Where(File.Exists).ToList();
            if (existing.Count > 0)
            {
                policy.ChangeMonitors.Add(new HostFileChangeMonitor(existing));
            }

            return policy;
        }
    }
}
